using System;

namespace appFenravexSealCheck.Helpers
{
    public static class ServerSetting
    {
        /// <summary>
        /// The environment variable SEALCHECK_SERVER (for example http://127.0.0.1:5080) replaces scheme and host of a
        /// server address; unset, the address stays as written.
        /// </summary>
        public static string Address(string address)
        {
            string server = Environment.GetEnvironmentVariable("SEALCHECK_SERVER");
            if (string.IsNullOrEmpty(server))
            {
                return address;
            }
            int path = address.IndexOf('/', address.IndexOf("://", StringComparison.Ordinal) + 3);
            return server.TrimEnd('/') + address.Substring(path);
        }
    }
}
