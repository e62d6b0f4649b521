// Stand-in for the main application that the updater keeps up to date: it holds the instance
// mutex that the updater waits for until Enter is pressed or standard input ends. Its built dll,
// with FileVersion 1.6.0.0 (or -p:FileVersion=1.N.0.0), serves as the version file baustatik.exe.
using var instance = new Mutex(true, "Global\\DIE.Baustatik.Instance");
Console.ReadLine();
