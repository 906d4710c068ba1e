using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace VPNMonitor
{
    /// <summary>
    /// Тесты журнала и проверки соединения через заглушку rasdial
    /// </summary>
    public class VPNMonitorTests
    {
        private const string Dial = "[Office VPN] [bob] [pw\"x]";
        private const string RasdialLog = "/Windows/system32/rasdial.log";

        [Fact]
        public void FileLogWritesOnlyMessagesAtOrAboveLevel()
        {
            string logFile = Path.GetFullPath(ConfigurationManager.AppSettings["Log.FileName"]);
            File.Delete(logFile);
            Logger.Log("ниже уровня", LogLevel.Info);
            Logger.Log("на уровне", LogLevel.Warning);
            Assert.Matches(@"^\d{4}\.\d\d\.\d\d \d\d\.\d\d\.\d\d \|  Warning \| на уровне$", Assert.Single(File.ReadAllLines(logFile)));
        }

        [Fact]
        public void AnsweringLinkIsDialledOnce()
        {
            string[] log = StartMonitor("localhost", "1", 1);
            Assert.Equal(new[] { Dial }, File.ReadAllLines(RasdialLog));
            Assert.Empty(log);
        }

        [Fact]
        public void DeadLinkIsRetriedThenRedialled()
        {
            string[] log = StartMonitor("vpn.invalid", "2", 3);
            Assert.Equal(new[] { Dial, "[Office VPN] [/DISCONNECT]", Dial }, File.ReadAllLines(RasdialLog));
            Assert.Contains("попытка № 1", Assert.Single(log, l => l.Contains(" Warning | ")));
            Assert.Contains("   Error | Текущее соединение с Office VPN не обнаружено", log.Last());
        }

        /// <summary>
        /// Запускает монитор, как служба, в новом домене со своим тестовым хостом и числом попыток (Mono не перечитывает настройки после RefreshSection);
        /// ждёт нужное число вызовов rasdial и возвращает строки лога
        /// </summary>
        private static string[] StartMonitor(string testHost, string attemptsCount, int rasdialCalls)
        {
            Configuration config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            config.AppSettings.Settings["TestHost"].Value = testHost;
            config.AppSettings.Settings["TestAttemptsCount"].Value = attemptsCount;
            string configFile = Path.Combine(Path.GetTempPath(), testHost + ".config");
            config.SaveAs(configFile);
            string logFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ConfigurationManager.AppSettings["Log.FileName"]);
            File.Delete(logFile);
            File.Delete(RasdialLog);
            AppDomain domain = AppDomain.CreateDomain(testHost, null, new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory, ConfigurationFile = configFile });
            domain.DoCallBack(StartService);
            for (int i = 0; i < 50 && (!File.Exists(RasdialLog) || File.ReadAllLines(RasdialLog).Length < rasdialCalls); i++)
                Thread.Sleep(100);
            AppDomain.Unload(domain);
            return File.Exists(logFile) ? File.ReadAllLines(logFile) : new string[0];
        }

        private static void StartService()
        {
            new VPNMonitor().Start();
        }
    }
}
