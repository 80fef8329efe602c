/*
 * Central logger and command console. Init registers the instance, builds the error, warning and
 * client log paths under the persistent data folder and hooks Unity's log callback. Log,
 * LogWarning and LogError write to the Unity console, forward to the UI when HasUI is set and
 * queue the text, and Update later appends queued errors and warnings to their files. A static
 * flag filters messages coming back through Unity's callback so the console's own output is not
 * handled twice. Commands live in a static dictionary; CommandRaw splits a typed line and Command
 * looks up and runs the handler.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using VALVOLIX.IO;

using UnityEngine;

namespace VALVOLIX {
    public delegate void DVConsoleCommandHandler();
    public delegate void DVConsoleBooleanCommandHandler(string commandName, bool value);
    public delegate void DVConsoleCommandFullHandler(string commandId, string[] commandValues);

    public sealed class DVConsole {
        public static DVConsole Instance { get; private set; }
        public static bool HasUI { get; set; }

        /// <summary>
        /// Static, so registrations exist before and without an instance; keys are compared
        /// case-sensitively while Command lowercases its input.
        /// </summary>
        private static readonly Dictionary<string, DVConsoleCommandFullHandler> Commands = new Dictionary<string, DVConsoleCommandFullHandler>();
        /// <summary>
        /// Filled by OnLog and drained by Update; each entry carries its LogType so Update can
        /// choose the file.
        /// </summary>
        private readonly System.Collections.Concurrent.ConcurrentQueue<(string message, LogType type)> logsToFile = new System.Collections.Concurrent.ConcurrentQueue<(string message, LogType type)>();

        public void Init() {
            Instance = this;

            errorLogFilePath = DVData.PersistentDataPath + "/logs/error" + FileNameAffix + ".log";
            warningLogFilePath = DVData.PersistentDataPath + "/logs/warning" + FileNameAffix + ".log";
            InfoLogFilePath = DVData.PersistentDataPath + "/logs/client" + FileNameAffix + ".log";

            // The logs folder has to exist before Update appends to files inside it.
            System.IO.Directory.CreateDirectory(DVData.PersistentDataPath + "/logs");
            Application.logMessageReceived += OnLogMessageReceived;
        }

        public void Update() {
            // Only the entries present when the loop starts are taken, so anything queued during
            // the pass, such as an IO failure reported below, waits for the next Update.
            for(int count = logsToFile.Count; count > 0 && logsToFile.TryDequeue(out var log); count--) {
                var (message, type) = log;
                try {
                    // Error and Exception share the error file and get a line break after the
                    // timestamp; Log-type entries are dequeued without being written.
                    if(type == LogType.Error || type == LogType.Exception) {
                        DVData.AppendAllText(errorLogFilePath, GetTimestamp() + "\n" + message + "\n");
                    } else if(type == LogType.Warning) {
                        DVData.AppendAllText(warningLogFilePath, GetTimestamp() + message + "\n");
                    }
                } catch(System.IO.IOException ex) {
                    // Goes through LogError, so the failure itself is queued for the error file on
                    // a later pass.
                    LogError(ex);
                }
            }
        }

        public string FileNameAffix { get; private set; }

        public string InfoLogFilePath { get; set; }

        private string errorLogFilePath, warningLogFilePath;

        public void AddCommands() {
            var commandHandler = new DVConsoleCommandFullHandler((commandId, commandValues) => {
                // help and commands both print every registered id, joined with commas by
                // ObjectToString.
                Log(Commands.Keys.ToArray());
            });
            AddCommand(commandHandler, DVConsoleCommand.help.ToString(), DVConsoleCommand.commands.ToString());

            AddCommand(new DVConsoleCommandFullHandler((commandId, commandValues) => {
                Log("[DVConsole] Quit");
                Torvovik.Main.QuitGame();
            }), DVConsoleCommand.quit);
        }


        private void OnLogMessageReceived(string condition, string stackTrace, LogType type) {
            // Log sets this around its own Debug calls, so messages this class already handled are
            // not queued again.
            if(IsLogMessageReceivedEventDisabled) {
                return;
            }

            if(type == LogType.Error || type == LogType.Exception) {
                // Unity errors and exceptions keep their stack trace; plain Log messages arriving
                // from Unity are not captured.
                LogError(condition + "\n" + stackTrace);
            } else if(type == LogType.Warning) {
                LogWarning(condition);
            }
        }

        private string GetTimestamp() {
            var now = System.DateTime.UtcNow;
            // UTC date and time, tagged with whether this process runs as client or server; the
            // leading and trailing line breaks separate entries in the file.
            return "\n[Time] " + now.ToShortDateString() + "-" + now.ToLongTimeString() + " (" + (Torvovik.Main.IsClient ? "[Client]" : "[Server]") + ")\n";
        }

        private string GetShortTimestamp() {
            var now = System.DateTime.UtcNow;
            return "(" + now.ToShortDateString() + "-" + now.ToLongTimeString() + ")";
        }

        private static bool IsLogMessageReceivedEventDisabled { get; set; }

        private void OnLog(string message, LogType type) {
            // The UI gets every level, while the file writer only keeps errors and warnings.
            if(HasUI) {
                Torvovik.DVConsoleUI.Instance.OnLog(message, type);
            }

            logsToFile.Enqueue((message, type));
        }

        public static void CommandRaw(string input) {
            // Splits at the first space: "god true" runs "god" with ["true"]; each further single
            // space splits again, so "a  b" gives values ["", "b"].
            if(input.Contains(" ")) {
                int i = input.IndexOf(" ", System.StringComparison.Ordinal);
                string[] values = input.Substring(i + 1).Split(' ');
                Command(input.Substring(0, i), values);
            } else {
                Command(input, Array.Empty<string>());
            }
        }

        public static void Command(string commandId, params string[] values) {
            // Lowercased before lookup, so "Quit" reaches a handler registered as "quit".
            commandId = commandId.ToLower();
            // The command is echoed first, e.g. "tp: 1, 2" for tp with values 1 and 2.
            Log(commandId + (values.Length > 0 ? ":" : "") + " " + string.Join(", ", values));

            if(Commands.TryGetValue(commandId, out var value)) {
                value(commandId, values);
            } else {
                Log("Unexpected command: " + commandId + (values.Length > 0 ? ":" : "") + " " + string.Join(", ", values));
            }
        }

        public static void AddCommand(DVConsoleCommandFullHandler command, string commandId) {
            // The indexer replaces any handler already registered under the same id.
            Commands[commandId] = command;
        }

        private static void AddCommand(DVConsoleCommandHandler command, string commandId) {
            // Wraps a parameterless handler so it fits the dictionary, discarding the id and
            // values.
            AddCommand(new DVConsoleCommandFullHandler((cmdId, cmdValues) => {
                command();
            }), commandId);
        }

        private static void AddCommand(DVConsoleCommandFullHandler command, params string[] commandIds) {
            foreach(var commandId in commandIds) {
                AddCommand(command, commandId);
            }
        }

        private static void AddBooleanCommand(string commandId, DVConsoleBooleanCommandHandler command, Func<bool> currentValue) {
            AddCommand(new DVConsoleCommandFullHandler((cmdId, cmdValues) => {
                // Read before parsing so a call with no value, or with more than one, just reports
                // the current state.
                var value = currentValue();
                if(cmdValues.Length == 1) {
                    var rawValue = cmdValues[0];
                    // bool.TryParse accepts true or false in any letter case; anything else leaves
                    // the state unchanged.
                    if(bool.TryParse(rawValue, out var parsed)) {
                        command(cmdId, parsed);
                        // Re-read after the handler so the printed value is what the setting
                        // actually became.
                        value = currentValue();
                    } else {
                        Log("[DVConsole] Expected Boolean value, got: " + rawValue);
                    }
                }
                Log($"{cmdId}: {value}");
            }), commandId);
        }

        private static void RemoveCommand(string commandId) {
            Commands.Remove(commandId);
        }

        public static void AddCommand(DVConsoleCommandFullHandler commandFull, DVConsoleCommand commandId) {
            // Enum ids are registered under their member name through ToString.
            AddCommand(commandFull, commandId.ToString());
        }

        public static void AddCommand(DVConsoleCommandHandler command, DVConsoleCommand commandId) {
            AddCommand(command, commandId.ToString());
        }

        public static void AddBooleanCommand(DVConsoleBooleanCommandHandler command, Func<bool> currentValue, DVConsoleCommand commandId) {
            AddBooleanCommand(commandId.ToString(), command, currentValue);
        }

        public static void RemoveCommand(DVConsoleCommand commandId) {
            RemoveCommand(commandId.ToString());
        }

        public static void Command(DVConsoleCommand command) {
            Command(command.ToString(), Array.Empty<string>());
        }

        private static void Log(object message, LogType logType, bool debugLog = true) {
            var messageStr = ObjectToString(message);

            if(debugLog) {
                // The flag stays raised for the duration of the Debug call so OnLogMessageReceived
                // ignores the echo.
                IsLogMessageReceivedEventDisabled = true;
                if(logType == LogType.Error) {
                    Debug.LogError(messageStr);
                } else if(logType == LogType.Warning) {
                    Debug.LogWarning(messageStr);
                } else {
                    Debug.Log(messageStr);
                }
                IsLogMessageReceivedEventDisabled = false;
            }

            // Before Init there is no instance, so messages only reach the Unity console, not the
            // UI or the files.
            Instance?.OnLog(messageStr, logType);
        }

        private static string ObjectToString(object o, string defaultString = "null") {
            if(o == null) {
                return defaultString;
            }

            // String arrays are joined with ", "; other objects use ToString, and null becomes the
            // default string.
            if(o.GetType() == typeof(string[])) {
                return string.Join(", ", ((string[])o));
            } else {
                return o.ToString();
            }
        }

        public static void Log(object message) {
            Log(message, LogType.Log);
        }


        public static void LogWarning(object message) {
            Log(message, LogType.Warning);
        }

        public static void LogError(object message) {
            Log(message, LogType.Error);
        }

        #region Debug only

        /// <summary>
        /// The Conditional attribute drops calls to these helpers when DEBUG is not defined, so
        /// they cost nothing in such builds.
        /// </summary>
        [System.Diagnostics.Conditional("DEBUG")]
        public static void DrawRect(Rect rect, Color color, float duration = 0) {
            // Two vectors are reused to draw the bottom, right, top and left edges in turn.
            Vector2 to = new Vector2();
            to.Set(rect.x, rect.y);
            Vector2 p2 = new Vector2();
            p2.Set(rect.x + rect.width, rect.y);
            Debug.DrawLine(to, p2, color, duration);
            to.Set(rect.x + rect.width, rect.y + rect.height);
            Debug.DrawLine(to, p2, color, duration);
            p2.Set(rect.x, rect.y + rect.height);
            Debug.DrawLine(to, p2, color, duration);
            to.Set(rect.x, rect.y);
            Debug.DrawLine(to, p2, color, duration);
        }

        [System.Diagnostics.Conditional("DEBUG")]
        public static void DrawRect(Vector2 position, float size, Color color, float duration = 0) {
            // size is a half-extent, so the square drawn is 2*size wide, centred on position.
            Vector2 topLeft = new Vector2(position.x - size, position.y - size);
            Vector2 topRight = new Vector2(position.x - size, position.y + size);
            Vector2 bottomLeft = new Vector2(position.x + size, position.y - size);
            Vector2 bottomRight = new Vector2(position.x + size, position.y + size);
            Debug.DrawLine(bottomRight, bottomLeft, color, duration);
            Debug.DrawLine(bottomLeft, topLeft, color, duration);
            Debug.DrawLine(topLeft, topRight, color, duration);
            Debug.DrawLine(topRight, bottomRight, color, duration);
        }

        [System.Diagnostics.Conditional("DEBUG")]
        public static void DrawCross(Vector2 position, float radius, Color color, float duration = 0) {
            // Two diagonals cross at position, each spanning 2*radius on both axes.
            Debug.DrawLine(new Vector2(position.x - radius, position.y - radius), new Vector3(position.x + radius, position.y + radius), color, duration);
            Debug.DrawLine(new Vector2(position.x + radius, position.y - radius), new Vector3(position.x - radius, position.y + radius), color, duration);
        }

        [System.Diagnostics.Conditional("DEBUG")]
        public static void DrawLine(Vector2 start, Vector2 end, Color color, float duration = 0) {
            Debug.DrawLine(start, end, color, duration);
        }

        [System.Diagnostics.Conditional("DEBUG")]
        public static void DrawArrow(Vector2 start, Vector2 end, Color color, float duration = 0, float size = 0.05f) {
            Debug.DrawLine(start, end, color, duration);
        }

        [System.Diagnostics.Conditional("DEBUG")]
        private static void DebugDrawArrowhead(Vector2 origin, Vector2 direction, float size, Color color, float duration = 0, float theta = 30f) {
            // The reversed direction scaled by size is the barb; rotating it by plus and minus
            // theta about the view axis gives the two barbs, and the last line closes them into a
            // triangle.
            Vector2 reverseDirection = -direction * size;
            //rotate reverse direction to draw right side
            Vector3 rotatedReverse = Quaternion.AngleAxis(theta, Vector3.forward) * reverseDirection;
            Debug.DrawLine(origin, origin + (Vector2)rotatedReverse, color, duration);
            //rotate reverse direction to draw left side
            Vector3 rotatedReverseLeft = Quaternion.AngleAxis(-theta, Vector3.forward) * reverseDirection;
            Debug.DrawLine(origin, origin + (Vector2)rotatedReverseLeft, color, duration);
            Debug.DrawLine(origin + (Vector2)rotatedReverseLeft, origin + (Vector2)rotatedReverse, color, duration);
        }

        #endregion
    }
}
