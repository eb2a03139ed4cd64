using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace BackEnd.Tests
{
    /// <summary>
    /// Connection strings of the servers that scripts/servers.sh starts, and a runner for code that
    /// needs a configuration file of its own (a second AppDomain).
    /// </summary>
    public static class Common
    {
        public const string MySql = "Server=127.0.0.1;Port=3306;Database=backend_test;Uid=backend;Pwd=backend;SslMode=None;AllowPublicKeyRetrieval=true";
        public const string MariaDbOdbc = "Driver={MariaDB Unicode};Server=127.0.0.1;Port=3306;Database=backend_test;Uid=backend;Pwd=backend;";
        public const string Polar = "Host=127.0.0.1;Port=5432;Database=backend_test;Username=backend;Password=backend";

        /// <summary>
        /// A DataAccess over MariaDB whose SQL text speaks the given DbType.
        /// </summary>
        public static DataAccess Dialect(string dbType)
        {
            return new DataAccess(dbType, "MYSQL", MySql);
        }

        /// <summary>
        /// Runs body in an AppDomain whose configuration file is configName, holding the tests'
        /// appSettings with the given changes (a null value leaves the key out); returns what body
        /// left in the domain's data under "result".
        /// </summary>
        public static string InDomain(string configName, CrossAppDomainDelegate body, params string[] keyValues)
        {
            var settings = new Dictionary<string, string>
            {
                { "DbType", "MYSQL" }, { "DbConnectionType", "MYSQL" }, { "DbConnectionString", MySql }
            };
            for (int i = 0; i < keyValues.Length; i += 2) settings[keyValues[i]] = keyValues[i + 1];
            string dir = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/', '\\') + "/";
            File.WriteAllText(dir + configName, "<?xml version=\"1.0\"?><configuration><appSettings>"
                + string.Concat(settings.Where(s => s.Value != null).Select(s => "<add key=\"" + s.Key + "\" value=\"" + System.Security.SecurityElement.Escape(s.Value) + "\" />"))
                + "</appSettings></configuration>");
            var domain = AppDomain.CreateDomain(configName, null, new AppDomainSetup { ApplicationBase = dir, ConfigurationFile = dir + configName });
            try
            {
                domain.DoCallBack(body);
                return (string)domain.GetData("result");
            }
            finally
            {
                AppDomain.Unload(domain);
            }
        }

        public static void Result(object value)
        {
            AppDomain.CurrentDomain.SetData("result", value + "");
        }
    }
}
