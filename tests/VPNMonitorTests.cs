/*
 * xUnit tests of level-filtered file logging, dialling through rasdial, and event log source
 * registration. The dialling and event log tests each build a separate AppDomain whose config is a
 * copy of the test config with some app settings replaced. They run code there through DoCallBack,
 * then unload the domain. The dialling tests clear both logs and then poll the rasdial log for the
 * expected number of calls.
 */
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
        /// <summary>
        /// The expected rasdial log line for one dial. It is compared exactly, including the quote
        /// inside the last bracket.
        /// </summary>
        private const string Dial = "[Office VPN] [bob] [pw\"x]";
        private const string RasdialLog = "/Windows/system32/rasdial.log";

        [Fact]
        public void FileLogWritesOnlyMessagesAtOrAboveLevel()
        {
            string logFile = Path.GetFullPath(ConfigurationManager.AppSettings["Log.FileName"]);
            // Deleting the log first means Assert.Single sees only this test's lines, so the Info
            // line must have been filtered out.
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
            // An unreachable host with two attempts should produce a dial, a disconnect and a
            // redial (three calls), one Warning for attempt 1, and a final Error.
            string[] log = StartMonitor("vpn.invalid", "2", 3);
            Assert.Equal(new[] { Dial, "[Office VPN] [/DISCONNECT]", Dial }, File.ReadAllLines(RasdialLog));
            Assert.Contains("попытка № 1", Assert.Single(log, l => l.Contains(" Warning | ")));
            // Levels are right-aligned to eight characters: Error (5 characters) gets three
            // leading spaces and Warning (7) gets one.
            Assert.Contains("   Error | Текущее соединение с Office VPN не обнаружено", log.Last());
        }

        [Fact]
        public void EventLogRegistersItsSourceOnFirstWrite()
        {
            string eventLogs = Path.Combine(Path.GetTempPath(), "VPNMonitor.EventLog");
            if (Directory.Exists(eventLogs)) Directory.Delete(eventLogs, true);
            // Pointing Mono's event log at a freshly deleted temp folder ensures the source is not
            // already registered.
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + eventLogs);
            AppDomain domain = CreateDomain("EventLog", "Log.Type", "EventLog");
            // Журналы Mono не знают ModifyOverflowPolicy, поэтому сама запись после регистрации источника падает
            Record.Exception(() => domain.DoCallBack(LogError));
            AppDomain.Unload(domain);
            // The source is looked up on the local machine ".".
            Assert.Equal("VPNMonitorServiceLog", System.Diagnostics.EventLog.LogNameFromSourceName("VPNMonitorService", "."));
        }

        /// <summary>
        /// Запускает монитор, как служба, в новом домене со своим тестовым хостом и числом попыток (Mono не перечитывает настройки после RefreshSection);
        /// ждёт нужное число вызовов rasdial и возвращает строки лога
        /// </summary>
        private static string[] StartMonitor(string testHost, string attemptsCount, int rasdialCalls)
        {
            string logFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ConfigurationManager.AppSettings["Log.FileName"]);
            File.Delete(logFile);
            File.Delete(RasdialLog);
            AppDomain domain = CreateDomain(testHost, "TestHost", testHost, "TestAttemptsCount", attemptsCount);
            domain.DoCallBack(StartService);
            // Polls up to 50 times at 100 ms, about five seconds. A timeout is silent and is left
            // to the assertions.
            for (int i = 0; i < 50 && (!File.Exists(RasdialLog) || File.ReadAllLines(RasdialLog).Length < rasdialCalls); i++)
                Thread.Sleep(100);
            // Unloading the domain ends the monitor started there; Stop is never called.
            AppDomain.Unload(domain);
            // A missing log yields an empty array, which the answering-link test expects.
            return File.Exists(logFile) ? File.ReadAllLines(logFile) : new string[0];
        }

        /// <summary>
        /// Создаёт домен с копией тестовых настроек, где заменены пары ключ, значение
        /// </summary>
        private static AppDomain CreateDomain(string name, params string[] settings)
        {
            Configuration config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            // Settings are read as key, value pairs. An odd count fails on the last key, and a key
            // missing from the config gives null.
            for (int i = 0; i < settings.Length; i += 2)
                config.AppSettings.Settings[settings[i]].Value = settings[i + 1];
            // Each domain name gets its own temp config, which is overwritten when the name is
            // reused.
            string configFile = Path.Combine(Path.GetTempPath(), name + ".config");
            config.SaveAs(configFile);
            return AppDomain.CreateDomain(name, null, new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory, ConfigurationFile = configFile });
        }

        /// <summary>
        /// Runs inside the created domain, so Logger reads that domain's config.
        /// </summary>
        private static void LogError()
        {
            Logger.Log("ошибка", LogLevel.Error);
        }

        private static void StartService()
        {
            new VPNMonitor().Start();
        }
    }
}
