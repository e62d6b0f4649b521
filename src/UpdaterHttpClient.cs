/*
 * Holds the one shared HttpClient, preset with a Basic authorization header built from the two
 * constants and a 25-minute timeout. It also holds the server base address, read from UPDATER_HOST
 * with a fixed fallback.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using Http = System.Net.Http;

namespace BaustatikUpdater
{
    internal sealed class UpdaterHttpClient
    {
        /// <summary>
        /// Must stay above TheClient, because static fields initialise in textual order and
        /// TheClient reads this value.
        /// </summary>
        public static readonly AuthenticationHeaderValue AuthHeaderValue =
            new(AuthenticationSchemes.Basic.ToString(),
                Convert.ToBase64String(Encoding.ASCII.GetBytes($"{UserName}:{Password}")));

        public static readonly Http.HttpClient TheClient = new()
        {
            Timeout = TimeSpan.FromMinutes(25),
            DefaultRequestHeaders =
            {
                Authorization = AuthHeaderValue
            }
        };

        public static readonly string Host = Environment.GetEnvironmentVariable("UPDATER_HOST") ?? "https://services.example";

        private const string UserName = @"user";
        private const string Password = @"<PASSWORD_PLACEHOLDER>";
    }
}
