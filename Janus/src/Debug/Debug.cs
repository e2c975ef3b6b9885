using System;

namespace Janus.Debug
{
    /// <summary>
    /// Logs one line per message, with its level and category, to the control system's console.
    /// Levels: 0 errors, 1 warnings, 2 info, 3 debug. Printing and the level are shared by all
    /// categories and set from the console with ConsoleCommand.
    /// </summary>
    public class Debug
    {
        private static readonly DebugStatus _status = new DebugStatus {
            PrintOn = true,
            Level = 1,
            DriverVersion = Janus.ProjectInfo.ProjectInfo.ProgInfo.version
        };
        private static readonly Debug _exceptions = new Debug(typeof(Debug).FullName);
        private readonly string _category;

        public Debug(string category)
        {
            _category = category;
        }

        public void e(string message)
        {
            print(0, "ERROR", message);
        }

        public void w(string message)
        {
            print(1, "WARNING", message);
        }

        public void i(string message)
        {
            print(2, "INFO", message);
        }

        public void d(string message)
        {
            print(3, "DEBUG", message);
        }

        private void print(uint level, string levelName, string message)
        {
            if (_status.PrintOn && level <= _status.Level) {
                global::Crestron.SimplSharp.CrestronConsole.PrintLine(string.Format("[{0}] {1}: {2}", levelName, _category, message));
            }
        }

        public static void LogException(Exception e)
        {
            _exceptions.e(e.ToString());
        }

        /// <summary>
        /// args[0] is the word that holds "debug": "on" and "off" turn printing on or off,
        /// "level N" sets the level, and any other form prints the state.
        /// </summary>
        public static void ConsoleCommand(string[] args)
        {
            string verb = args.Length > 1 ? args[1].ToLower() : "";
            uint level;
            if (verb == "on" || verb == "off") {
                _status.PrintOn = verb == "on";
            } else if (verb == "level" && args.Length > 2 && uint.TryParse(args[2], out level)) {
                _status.Level = level;
            } else {
                global::Crestron.SimplSharp.CrestronConsole.PrintLine(string.Format("Debug {0}, level {1}, driver version {2}",
                    _status.PrintOn ? "on" : "off", _status.Level, _status.DriverVersion));
            }
        }
    }
}
