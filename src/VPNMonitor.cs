using System;
using System.ComponentModel;
using System.Text;
using System.Timers;
using System.Configuration;
using System.Threading;


namespace VPNMonitor
{
    public class VPNMonitor 
    {
        private System.Timers.Timer timer;
        /// <summary>
        /// Конструктор
        /// </summary>
        public VPNMonitor()
        {
            // Set the current directory to the executable's folder. As a service, the process
            // would otherwise start in the system directory, and the relative log file path would
            // resolve there.
            System.IO.Directory.SetCurrentDirectory(System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location));
            Logger.Log("Стартуем...");
            InitializeComponent();
        }

        private void timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // Проверки идут по одной: тик, пришедший во время проверки, ждёт её конца
            lock (timer)
            {
                TestConnection();
            }
        }


        /// <summary>
        /// Проверка соединения с хостом
        /// </summary>
        /// <param name="hostName">Хост, который нужно проверить</param>
        /// <returns></returns>
        private bool PingHost(string hostName)
        {
            try
            {
                // A missing TestHost or TestHost2 setting counts as a failed ping, so one
                // configured host is enough.
                if (hostName == null) return false;
                System.Net.NetworkInformation.Ping ping = new System.Net.NetworkInformation.Ping();                
                System.Net.NetworkInformation.PingReply reply = ping.Send(hostName);
                ping.Dispose();
                if (reply.Status != System.Net.NetworkInformation.IPStatus.Success)
                {
                    // Не смогли пропинговать указанный хост
                    Logger.Log("Результат пинга хоста " + hostName + ": " + reply.Status, LogLevel.Warning);
                    return false;
                }
                // Все в порядке
                return true;
            }
            catch (Exception ex)
            {
                // Возникла ошибка                
                Logger.Log("Ошибка при пинге хоста " + hostName + " (соединение " + ConfigurationManager.AppSettings["ConnectionName"] + "): " + ex.Message, LogLevel.Error);
                return false;
            }
        }

        private void TestConnection()
        {
            TestConnection(TestAttemptsCount, TestAttemptsInterval);
        }

        private int TestAttemptsCount
        {
            get
            {
                // Missing or empty settings fall back to one attempt. A non-numeric value makes
                // Convert throw.
                if (ConfigurationManager.AppSettings["TestAttemptsCount"] != null && ConfigurationManager.AppSettings["TestAttemptsCount"].Length > 0)
                    return Convert.ToInt32(ConfigurationManager.AppSettings["TestAttemptsCount"]);
                else
                    return 1;
            }
        }

        private int TestAttemptsInterval
        {
            get
            {
                // The interval is in milliseconds and is passed straight to Thread.Sleep. It
                // defaults to 0, meaning retry immediately.
                if (ConfigurationManager.AppSettings["TestAttemptsInterval"] != null && ConfigurationManager.AppSettings["TestAttemptsInterval"].Length > 0)
                    return Convert.ToInt32(ConfigurationManager.AppSettings["TestAttemptsInterval"]);
                else
                    return 0;
            }
        }

        /// <summary>
        /// Проверка текущего соединения
        /// </summary>
        private void TestConnection(int attemptsCount, int attemptsInterval)
        {
            // Each attempt tries TestHost and then TestHost2, and either one answering ends the
            // check. The link is redialled only after every attempt has failed on both hosts. If
            // attemptsCount is 0 or less, the loop never runs and the link is redialled at once.
            for (int i = 0; i < attemptsCount; i++)
            {
                if (PingHost(ConfigurationManager.AppSettings["TestHost"])) return;
                
                // Второй тестовый хост
                if (PingHost(ConfigurationManager.AppSettings["TestHost2"])) return;

                // No sleep after the last attempt. With 3 attempts and a 5000 ms interval, the
                // worst case waits 10 s plus ping timeouts before redialling.
                if (i < attemptsCount - 1)
                {
                    // Если это не последняя попытка проверки соединения, то делаем задержку перед следующей попыткой
                    Thread.Sleep(attemptsInterval);
                    // The number logged is the count of attempts already failed, not the number of
                    // the attempt about to start.
                    Logger.Log("Предыдущий тест был неудачным! Начинаем повторную проверку соединения (попытка № " + (i + 1) + ").. " , LogLevel.Warning);
                }
            }

            Logger.Log("Текущее соединение с " + ConfigurationManager.AppSettings["ConnectionName"] +
                        " не обнаружено или работает с ошибками, соединяемся.. ", LogLevel.Error);

            // Если в процессе проверки соединения с интернетом были ошибки, то пытаемся устанавливать переустанавливать VPN соединение
            VPNConnect();
        }

        /// <summary>
        /// Подключение к VPN через Rasdial
        /// </summary>
        private void VPNConnect()
        {
            VPNConnect(true);
        }

        /// <summary>
        /// Подключение к VPN через Rasdial
        /// </summary>
        /// <param name="breakCurrentConnection"></param>
        private void VPNConnect(bool breakCurrentConnection)
        {
            if (breakCurrentConnection)
            {
                // Закроем текущую сессию

                try
                {
                    System.Diagnostics.Process rasdialProcess = new System.Diagnostics.Process();
                    rasdialProcess.StartInfo.CreateNoWindow = true;
                    rasdialProcess.StartInfo.FileName = "C:\\Windows\\system32\\rasdial.exe";
                    // Disconnect errors are swallowed so that the redial below still runs.
                    rasdialProcess.StartInfo.Arguments = QuoteArgument(ConfigurationManager.AppSettings["ConnectionName"]) + " /DISCONNECT";
                    rasdialProcess.Start();
                    rasdialProcess.Dispose();
                    // The one-second pause lets the disconnect settle before dialling again. Start
                    // is not awaited, so without the pause the dial could race the hang-up.
                    System.Threading.Thread.Sleep(1000); // Делаем задержку, чтоб не отвалить сессию VPN
                }
                catch
                {
                }
            }

            // Соединимся
            try
            {
                System.Diagnostics.Process rasdialProcess = new System.Diagnostics.Process();
                rasdialProcess.StartInfo.CreateNoWindow = true;
                rasdialProcess.StartInfo.FileName = "C:\\Windows\\system32\\rasdial.exe";
                rasdialProcess.StartInfo.Arguments = QuoteArgument(ConfigurationManager.AppSettings["ConnectionName"]) 
                    + " " + QuoteArgument(ConfigurationManager.AppSettings["Login"]) + " " + QuoteArgument(ConfigurationManager.AppSettings["Password"]);
                // Start does not wait for rasdial to finish, so dial success is only known from
                // the next timer check.
                rasdialProcess.Start();
                rasdialProcess.Dispose();
            }
            catch (Exception ex)
            {
                Logger.Log("Ошибка при соединении с " + ConfigurationManager.AppSettings["ConnectionName"] + ".. " 
                    + ex.Message, LogLevel.Error);
            }
        }

        /// <summary>
        /// Заключает значение аргумента командной строки в кавычки
        /// </summary>
        private static string QuoteArgument(string value)
        {
            // Null or empty values are passed through unquoted. For an empty Login or Password,
            // the argument then collapses to extra spaces.
            if (string.IsNullOrEmpty(value)) return value;
            // Embedded quotes are backslash-escaped, so a value with spaces or quotes stays a
            // single argument. For example, my "vpn" becomes "my \"vpn\"".
            return "\"" + value.Replace("\"", "\\\"") + "\"";
        }


        public void Start()
        {
            Logger.Log("Стартуем VPN monitor... ");

            //// Вначале установим соединение
            VPNConnect(false);
            //// Запускаем сразу же проверку
            TestConnection();
            
            // Запускаем таймер для периодической проверки соединения с VPN
            timer = new System.Timers.Timer(Convert.ToDouble(ConfigurationManager.AppSettings["Period"]));
            // The timer fires on thread-pool threads. A check longer than Period, from retries and
            // sleeps, makes the next tick wait in timer_Elapsed instead of dialling concurrently.
            timer.AutoReset = true;
            timer.Elapsed += timer_Elapsed;
            timer.Start();
        }

        public void Stop()
        {
            Logger.Log("Останавливаем VPN monitor... ");
            timer.Stop();
        }


        /// <summary>
        /// Освобождение ресурсов
        /// </summary>
        /// <param name="disposing">Если TRUE, освобождает как неуправляемые, так и управляемые ресурсы; 
        protected virtual void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();                
            }            
        }

        /// <summary>
        ///  Инициализация
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
          
        }
        /// <summary>
        /// Контейнер компонентов
        /// </summary>
        private System.ComponentModel.IContainer components = null;

    }






    #region Type Definitions
    /// <summary>
    /// Уровень логирования
    /// </summary>
    public enum LogLevel
    {
        /// <summary>
        /// Логировать все
        /// </summary>
        All = 0,
        /// <summary>
        /// Логировать информацию
        /// </summary>
        Info = 1,
        /// <summary>
        /// Логировать предупреждения и ошибки
        /// </summary>
        Warning = 2,
        /// <summary>
        /// Логировать ошибки
        /// </summary>
        Error = 4,
        /// <summary>
        /// Выключить логирование
        /// </summary>
        Off = 8
    }

    /// <summary>
    /// Тип лога
    /// </summary>
    public enum LogType
    {
        /// <summary>
        /// Логировать в Event Log 
        /// </summary>
        EventLog,
        /// <summary>
        /// Логировать в файл
        /// </summary>
        File
    }
    #endregion


    /// <summary>
    /// Синглтон-класс отвечающий за лоогирование версии.
    /// </summary>
    public class Logger
    {
        #region Fields

        /// <summary>
        /// Тип лога
        /// </summary>
        public static LogType logType = (LogType)Enum.Parse(typeof(LogType),ConfigurationManager.AppSettings["Log.Type"]);

        /// <summary>
        /// Путь к файлу
        /// </summary>
        private static string logFileName = ConfigurationManager.AppSettings["Log.FileName"];

        /// <summary>
        /// Необходимый уровень логика.
        /// </summary>
        private static LogLevel logLevel = (LogLevel)Enum.Parse(typeof(LogLevel), ConfigurationManager.AppSettings["Log.Level"]);

        /// <summary>
        /// Ссылка на экземпляр Logger. Синглтон-паттерн.
        /// </summary>
        private static Logger InstanceValue;

        #endregion

        #region Constructors

        /// <summary>
        /// По умолчанию.
        /// </summary>
        private Logger()
        {
        }

        #endregion

        #region Properties

        /// <summary>
        /// Ссылка на экземпляр Logger. Синглтон-паттерн.
        /// </summary>
        public static Logger Instance
        {
            get
            {
                if (InstanceValue == null)
                {
                    // Double-checked creation, so only one Logger instance ever exists. That
                    // instance serves solely as the lock object for file writes.
                    lock (typeof(Logger))
                    {
                        if (InstanceValue == null)
                        {
                            InstanceValue = new Logger();
                        }
                    }
                }
                return InstanceValue;
            }
        }

        #endregion

        #region Service Functions

        /// <summary>
        /// Записываем сообщение в лог с указанием уровня. 
        /// </summary>        
        public static void Log(string message)
        {
            Log(message, LogLevel.Info);
        }

        /// <summary>
        /// Записываем сообщение в лог с указанием уровня.
        /// </summary>
        /// <param name="message">Сообщение направленное в лог</param>
        /// <param name="level">Уровень сообщения</param>
        public static void Log(string message, LogLevel level)
        {            
            // Levels are ordered All < Info < Warning < Error < Off, so a message is written only
            // when its level is at or above the configured one. With Log.Level set to Off, nothing
            // is written, because no call site passes Off.
            if (logLevel <= level)
            {
                if (logType == LogType.File)
                    LogToFile(message, level);
                else
                    LogToEventLog(message, level);
            }            
        }
        /// <summary>
        /// Записываем в EventLog с указанием типа записи
        /// </summary>        
        private static void LogToEventLog(string message, LogLevel level)
        {
            System.Diagnostics.EventLogEntryType entryType = System.Diagnostics.EventLogEntryType.Information;
            switch (level)
            {
                case LogLevel.Error:
                    entryType = System.Diagnostics.EventLogEntryType.Error;
                    break;
                case LogLevel.Warning:
                    entryType = System.Diagnostics.EventLogEntryType.Warning;
                    break;
                default:
                    entryType = System.Diagnostics.EventLogEntryType.Information;
                    break;
            }

            LogToEventLog(message, entryType);
        }

        /// <summary>
        /// Записываем в EventLog
        /// </summary>        
        private static void LogToEventLog(string text)
        {
            LogToEventLog(text, System.Diagnostics.EventLogEntryType.Information);
        }

        /// <summary>
        /// Записываем в EventLog
        /// </summary>        
        private static void LogToEventLog(string text, System.Diagnostics.EventLogEntryType entryType)
        {
            string source = "VPNMonitorService";
            string myLog = "VPNMonitorServiceLog";
            new System.Diagnostics.EventLogPermission(System.Diagnostics.EventLogPermissionAccess.Administer, ".").Assert();
            // If the source is registered under a different log, it is deleted first, since a
            // source can belong to only one log. The check below then recreates it under myLog.
            if (System.Diagnostics.EventLog.SourceExists(source, ".") && System.Diagnostics.EventLog.LogNameFromSourceName(source, ".") != myLog)
            {
                System.Diagnostics.EventLog.DeleteEventSource(source);
            }
            if (!System.Diagnostics.EventLog.SourceExists(source,"."))
            {
                // Sleep before creating the source. Without the pause, the system event service
                // may not have caught up with the deletion above. This adds five seconds to any
                // write that has to register the source.
                System.Threading.Thread.Sleep(5000);//Обязательна задержка,чтобы ОС успела переобновить службу событий системы. 
                System.Diagnostics.EventLog.CreateEventSource(
                    new System.Diagnostics.EventSourceCreationData(source, myLog));
                
            }
            // Each write opens a new EventLog instance and reapplies the size and overflow
            // settings, so every entry pays that setup cost.
            System.Diagnostics.EventLog log = new System.Diagnostics.EventLog(myLog, ".", source);
            // Old entries are overwritten once the log is full. The 3 is the retention argument in
            // days, and it is ignored with OverwriteOlder. The log is capped at 4096 KB.
            log.ModifyOverflowPolicy(System.Diagnostics.OverflowAction.OverwriteOlder, 3);
            log.MaximumKilobytes = 1024 * 4;
            
            log.WriteEntry(text, entryType);
            log.Dispose();
        }

        /// <summary>
        /// Записываем события в файл
        /// </summary>        
        private static void LogToFile(string message, LogLevel level)
        {
            DateTime now = System.DateTime.Now;
            // File writes lock on the singleton instance, so timer callbacks and the startup
            // thread never interleave lines in the file. Event log writes take no lock.
            lock (Instance)
            {
                // Append mode creates the file if it is missing. logFileName is relative, so it
                // resolves against the current directory that the monitor's constructor sets.
                using (System.IO.FileStream fs = new System.IO.FileStream(logFileName, System.IO.FileMode.Append))
                {
                    using (System.IO.StreamWriter writer = new System.IO.StreamWriter(fs, Encoding.UTF8))
                    {
                        // Sample line: "2024.01.05 13.07.42 |  Warning | text". The level is
                        // padded on the left to 8 characters so the message column lines up.
                        writer.WriteLine(now.ToString("yyyy.MM.dd HH.mm.ss") + " | " + level.ToString().PadLeft(8,' ') + " | " + message);                        
                        writer.Close();
                    }
                }
            }

        }

        #endregion
    }
}
