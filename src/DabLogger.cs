/*
 * Collects log entries in a capped in-memory list for the UI and, when debug output is on, also
 * appends them as text lines to a per-session file that can later be read back and parsed.
 * Initialize must run first: it fixes the session timestamp and the global file path, and SetUser
 * later moves that same file name into a per-user folder or back to the global one. Every entry
 * reaches the memory buffer, but Log writes a file line only when DebugEnabled and that level's
 * filter flag are both on, checking size-based rotation just before each write. Options persist in
 * a key=value text file, and the read-back side offers parsing, filtering, counting and export.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MelonLoader;

namespace DradeNor
{
    /// <summary>
    /// All state is static and shared by every caller; only the memory buffer is guarded by a lock.
    /// </summary>
    public static class DabLogger
    {
        /// <summary>
        /// Each level has its own filter flag and console channel when mirrored: SUCCESS and
        /// UNKNOWN go to Msg, MINOR to Warning, CRITICAL to Error. SUCCESS is the default value, so
        /// a parsed line with unrecognised level text ends up as SUCCESS.
        /// </summary>
        public enum LogLevel
        {
            SUCCESS,
            MINOR,
            CRITICAL,
            UNKNOWN
        }

        /// <summary>
        /// Written by name inside brackets and read back by name with Enum.TryParse, so renaming a
        /// member stops older file lines from mapping to it; INIT, the first member, is what Parse
        /// leaves when the name is not recognised.
        /// </summary>
        public enum LogModule
        {
            // Core
            INIT,
            AUTH,
            
            // Banking
            BANK,
            TRANS,
            LOAN,
            RECURRING,
            LAUNDER,
            
            // Features
            VAULT,
            CRYPTO,
            GAMES,
            DEALER,
            MINIMAP,
            CAMERA,
            CONTACT,
            
            // Systems
            HUD,
            WEATHER,
            SETTINGS,
            UI,
            THEME,
            MIGRATION,
            IO,
            SECURITY,
            SHOP,
            EMPLOYEE,
            TRASH,
            FURNITURE,
            DEBUG
        }

        /// <summary>
        /// Used both for entries made by Log and for entries rebuilt from file lines by Parse,
        /// which fills every property except StackTrace.
        /// </summary>
        public class LogEntry
        {
            public DateTime Timestamp { get; set; }
            public LogLevel Level { get; set; }
            public LogModule Module { get; set; }
            public string Message { get; set; }
            public string Details { get; set; }
            public string StackTrace { get; set; }
            
            /// <summary>
            /// The timestamp uses TimestampFormat at formatting time rather than at creation time,
            /// so toggling IncludeMilliseconds also changes how already buffered entries print or
            /// export.
            /// </summary>
            public override string ToString()
            {
                var sb = new System.Text.StringBuilder();
                sb.Append($"[{Timestamp.ToString(TimestampFormat)}] ");
                sb.Append($"[DAB] [{Level}] [{Module}] ");
                sb.Append(Message);
                if (!string.IsNullOrEmpty(Details))
                    sb.Append($" | {Details}");
                // The newline puts the stack text on its own line in the file, so ReadLogFile
                // meets it as a separate line.
                if (!string.IsNullOrEmpty(StackTrace))
                    sb.Append($"\n  Stack: {StackTrace}");
                return sb.ToString();
            }

            /// <summary>
            /// Parse a log file line back into a LogEntry
            /// Format: [yyyy-MM-dd HH:mm:ss] [DAB] [LEVEL] [MODULE] MESSAGE | DETAILS
            /// </summary>
            public static LogEntry? Parse(string line)
            {
                // Any exception while slicing, such as an index past the end, turns the whole line
                // into null, which ReadLogFile skips.
                try
                {
                    if (string.IsNullOrWhiteSpace(line)) return null;
                    
                    var entry = new LogEntry();
                    
                    // Parse timestamp
                    int tsStart = line.IndexOf('[');
                    // The timestamp is whatever sits inside the first bracket pair; if
                    // DateTime.TryParse rejects it, Timestamp stays DateTime.MinValue, which
                    // places the entry before any startTime given to Filter.
                    int tsEnd = line.IndexOf(']');
                    if (tsStart >= 0 && tsEnd > tsStart)
                    {
                        string tsStr = line.Substring(tsStart + 1, tsEnd - tsStart - 1);
                        if (DateTime.TryParse(tsStr, out var ts))
                            entry.Timestamp = ts;
                    }
                    
                    // Parse level and module: [DAB] [LEVEL] [MODULE]
                    int levelStart = line.IndexOf("[DAB] [") + 7;
                    int levelEnd = line.IndexOf(']', levelStart);
                    // When "[DAB] [" is absent, IndexOf gives -1 and levelStart becomes 6, which
                    // is why this test requires more than 6.
                    if (levelStart > 6 && levelEnd > levelStart)
                    {
                        string levelStr = line.Substring(levelStart, levelEnd - levelStart);
                        // Enum.TryParse here is case-sensitive, so "MINOR" parses but "minor" does
                        // not.
                        if (Enum.TryParse<LogLevel>(levelStr, out var level))
                            entry.Level = level;
                    }
                    
                    // The module bracket is expected one space after the level bracket: levelEnd +
                    // 1 is the space and levelEnd + 2 the opening '['.
                    int moduleStart = levelEnd + 2;
                    int moduleEnd = line.IndexOf(']', moduleStart);
                    if (moduleStart > levelEnd && moduleEnd > moduleStart)
                    {
                        // For "[MINOR] [VAULT] Vault full", moduleStart is the '[' before VAULT
                        // and moduleEnd its ']', so starting one past the '[' with length
                        // moduleEnd - moduleStart - 1 yields "VAULT".
                        string moduleStr = line.Substring(moduleStart + 1, moduleEnd - moduleStart - 1);
                        if (Enum.TryParse<LogModule>(moduleStr, out var module))
                            entry.Module = module;
                    }
                    
                    // Parse message and details
                    int msgStart = moduleEnd + 2;
                    // msgStart skips the closing module bracket and its trailing space; a line
                    // ending at that bracket gets no Message.
                    if (msgStart < line.Length)
                    {
                        string rest = line.Substring(msgStart);
                        // Everything after the first " | " becomes Details, including any later
                        // separators; a separator at position 0 does not split, so the whole rest
                        // becomes Message.
                        int detailsIdx = rest.IndexOf(" | ");
                        if (detailsIdx > 0)
                        {
                            entry.Message = rest.Substring(0, detailsIdx);
                            entry.Details = rest.Substring(detailsIdx + 3);
                        }
                        else
                        {
                            entry.Message = rest;
                        }
                    }
                    
                    return entry;
                }
                catch
                {
                    return null;
                }
            }
        }

        // Log buffer for UI display
        private static readonly List<LogEntry> _logBuffer = new List<LogEntry>();
        /// <summary>
        /// Every read or write of _logBuffer takes this lock; readers receive new lists so they can
        /// enumerate without holding it, while the file writes in Log happen outside it.
        /// </summary>
        private static readonly object _bufferLock = new object();
        /// <summary>
        /// Log trims the oldest entries once this count is passed.
        /// </summary>
        private static int _maxBufferSize = 1000;

        // Current username for user-specific logging
        private static string? _currentUsername = null;

        /// <summary>
        /// Controls file output only; entries reach the memory buffer whether or not it is on.
        /// </summary>
        public static bool DebugEnabled { get; set; } = false;
        /// <summary>
        /// Only lines that were actually appended to the file are mirrored, so mirroring also needs
        /// DebugEnabled and the level filter.
        /// </summary>
        public static bool MirrorToConsole { get; set; } = false;
        /// <summary>
        /// Bytes, checked before each append, so a file can pass the limit by one line; 5 * 1024 *
        /// 1024 is 5,242,880. At 0 or below every write to an existing file rotates it.
        /// </summary>
        public static long MaxLogFileSize { get; set; } = 5 * 1024 * 1024; // 5MB
        /// <summary>
        /// Backups are named .1 up to .MaxBackupFiles beside the live file; at 1 or below only .1
        /// exists and is replaced on each rotation.
        /// </summary>
        public static int MaxBackupFiles { get; set; } = 3;
        public static bool IncludeMilliseconds { get; set; } = true;
        /// <summary>The time format a log line is written with now.</summary>
        public static string TimestampFormat => IncludeMilliseconds ? "yyyy-MM-dd HH:mm:ss.fff" : "yyyy-MM-dd HH:mm:ss";
        /// <summary>
        /// When on, a CRITICAL entry logged with an exception keeps the first trimmed line of that
        /// exception's stack trace.
        /// </summary>
        public static bool IncludeStackTraceForCritical { get; set; } = true;
        
        // Log level filters
        public static bool LogSuccess { get; set; } = true;
        public static bool LogMinor { get; set; } = true;
        public static bool LogCritical { get; set; } = true;
        public static bool LogUnknown { get; set; } = true;
        
        // Auto-refresh settings
        public static bool AutoRefreshEnabled { get; set; } = false;
        /// <summary>
        /// LoadSettings clamps this to 1 through 60 seconds.
        /// </summary>
        public static int AutoRefreshSeconds { get; set; } = 2;
        
        /// <summary>
        /// Empty until Initialize; afterwards the shared Logs folder, or a user's Logs folder after
        /// SetUser.
        /// </summary>
        private static string _logDirectory = "";
        /// <summary>
        /// Before Initialize this is empty, so Log's append receives an empty path, throws inside
        /// its try block and is dropped.
        /// </summary>
        private static string _currentLogFile = "";
        /// <summary>
        /// Set once per Initialize call and reused by SetUser, so the global and per-user files of
        /// one session share a name.
        /// </summary>
        private static string _sessionTimestamp = "";  // Per-session log file name
        /// <summary>
        /// Lets SetUser with no name return to the file used before login.
        /// </summary>
        private static string _globalLogFile = "";      // Global log file for session before user logs in

        /// <summary>
        /// Get recent log entries for UI display
        /// </summary>
        public static List<LogEntry> GetRecentLogs(int count = 100)
        {
            // Skip keeps only the last count entries: 250 buffered with count 100 skips 150; a
            // count above 250 returns all; zero or below returns an empty list.
            lock (_bufferLock)
            {
                return _logBuffer.Skip(Math.Max(0, _logBuffer.Count - count)).ToList();
            }
        }

        /// <summary>
        /// Get all buffered logs
        /// </summary>
        public static List<LogEntry> GetAllBufferedLogs()
        {
            lock (_bufferLock)
            {
                // A new list holding the same entry objects, so later logging does not change it.
                return new List<LogEntry>(_logBuffer);
            }
        }

        /// <summary>
        /// Clear the log buffer
        /// </summary>
        public static void ClearBuffer()
        {
            lock (_bufferLock)
            {
                // Empties memory only; the log file on disk stays, and ClearLogFile handles that.
                _logBuffer.Clear();
            }
        }

        /// <summary>
        /// Get log file for current session
        /// </summary>
        private static string GetSessionLogFilename()
        {
            // Prefix and suffix match the dab_debug_*.log pattern CleanupOldLogFiles searches for.
            return $"dab_debug_{_sessionTimestamp}.log";
        }

        /// <summary>
        /// Initialize the logger (called at session start - uses global path)
        /// </summary>
        public static void Initialize()
        {
            // The timestamp must exist before the file name is built, and the folder before
            // cleanup lists it; the pattern uses hyphens and an underscore so the name holds no
            // colons. Calling Initialize again starts a new session file. A failure is reported
            // via MelonLogger and leaves later fields unset, so buffering continues while file
            // writes fail silently.
            try
            {
                // Generate session timestamp for unique log file
                _sessionTimestamp = DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss");
                
                // Main.ModDataPath is also the root of debug_settings.txt.
                _logDirectory = Path.Combine(Main.ModDataPath, "Logs");
                if (!Directory.Exists(_logDirectory))
                {
                    Directory.CreateDirectory(_logDirectory);
                }
                
                // Start with global log file
                _globalLogFile = Path.Combine(_logDirectory, GetSessionLogFilename());
                _currentLogFile = _globalLogFile;
                
                // Cleanup old log files (keep last 10 sessions)
                CleanupOldLogFiles(_logDirectory, 10);
                
                // Cleanup has already run and this session's file appears only with its first
                // written line, so unless it already exists the ten kept files are earlier
                // sessions'. This entry reaches the file only if DebugEnabled is already true when
                // Initialize runs.
                Log(LogLevel.SUCCESS, LogModule.DEBUG, "DabLogger initialized (global)", 
                    $"Session={_sessionTimestamp}, LogDir={_logDirectory}, DebugEnabled={DebugEnabled}");
            }
            catch (Exception ex)
            {
                MelonLogger.Error($"[DopeBank] Failed to initialize DabLogger: {ex.Message}");
            }
        }

        /// <summary>
        /// Switch logger to user-specific log folder (called after user login)
        /// </summary>
        public static void SetUser(string? username)
        {
            // A null or empty name returns to the global folder and Initialize's session file
            // without creating folders or cleaning up.
            if (string.IsNullOrEmpty(username))
            {
                // Switch back to global logging
                _currentUsername = null;
                _logDirectory = Path.Combine(Main.ModDataPath, "Logs");
                _currentLogFile = _globalLogFile;
                
                Log(LogLevel.SUCCESS, LogModule.DEBUG, "Logger reset to global", $"Session={_sessionTimestamp}");
                return;
            }
            
            try
            {
                // The name is stored before the folder work, so if a later step throws,
                // GetCurrentUsername reports the new user while _currentLogFile may still point to
                // the previous file.
                _currentUsername = username;
                
                // Create user-specific log directory
                _logDirectory = Path.Combine(AccountPaths.UserDir(username), "Logs");
                // These MelonLogger messages print regardless of DebugEnabled or MirrorToConsole.
                MelonLogger.Msg($"[DopeBank] Switching logger to user folder: {_logDirectory}");
                
                if (!Directory.Exists(_logDirectory))
                {
                    Directory.CreateDirectory(_logDirectory);
                }
                
                // Create user-specific log file using session timestamp
                _currentLogFile = Path.Combine(_logDirectory, GetSessionLogFilename());
                // Same session file name, in the user's folder, so ReadLogFile after login shows
                // only lines written since the switch.
                MelonLogger.Msg($"[DopeBank] User log file: {_currentLogFile}");
                
                // Cleanup old log files in user folder
                CleanupOldLogFiles(_logDirectory, 10);
                
                // Cleanup is per folder with the same limit, and this entry is the first line of
                // the user file when file output is on.
                Log(LogLevel.SUCCESS, LogModule.DEBUG, "Logger switched to user account", 
                    $"User={username}, Session={_sessionTimestamp}, LogDir={_logDirectory}");
            }
            catch (Exception ex)
            {
                MelonLogger.Warning($"[DopeBank] Failed to switch logger to user: {ex.Message}");
            }
        }

        /// <summary>
        /// Orders matching files newest first by creation time and deletes all after the first
        /// keepCount: with 13 files and keepCount 10 the three oldest go. Each delete failure is
        /// ignored on its own so one locked file does not stop the rest, and a listing failure ends
        /// cleanup silently.
        /// </summary>
        private static void CleanupOldLogFiles(string directory, int keepCount)
        {
            try
            {
                var logFiles = Directory.GetFiles(directory, "dab_debug_*.log")
                    .OrderByDescending(f => File.GetCreationTime(f))
                    .Skip(keepCount)
                    .ToList();

                foreach (var file in logFiles)
                {
                    try { File.Delete(file); } catch { }
                }
            }
            catch { }
        }

        // Get current username (for debugging)
        public static string? GetCurrentUsername()
        {
            return _currentUsername;
        }

        /// <summary>
        /// Like GetCurrentLogFile, returns an empty string before Initialize.
        /// </summary>
        public static string GetLogDirectory()
        {
            return _logDirectory;
        }

        public static string GetCurrentLogFile()
        {
            return _currentLogFile;
        }

        /// <summary>
        /// Kept in the mod data root, not a user folder, so options are shared across users and
        /// unaffected by SetUser.
        /// </summary>
        private static string GetSettingsPath()
        {
            return Path.Combine(Main.ModDataPath, "debug_settings.txt");
        }

        public static void LoadSettings()
        {
            // A missing file, missing keys or unknown keys leave current values; an exception ends
            // reading with keys handled so far already applied.
            try
            {
                string settingsFile = GetSettingsPath();
                if (!File.Exists(settingsFile)) return;

                var lines = File.ReadAllLines(settingsFile);
                foreach (var line in lines)
                {
                    var parts = line.Split('=');
                    // A line without '=' or with more than one is skipped, since Split must give
                    // exactly two parts.
                    if (parts.Length != 2) continue;

                    switch (parts[0].Trim())
                    {
                        // These bools use TryParse && value, so unreadable text such as "yes"
                        // turns the option off; bool.TryParse reads the True/False written by
                        // SaveSettings regardless of case.
                        case "DebugEnabled": DebugEnabled = bool.TryParse(parts[1].Trim(), out var de) && de; break;
                        case "MirrorToConsole": MirrorToConsole = bool.TryParse(parts[1].Trim(), out var mc) && mc; break;
                        // Numeric text that fails to parse keeps the current value; MaxLogFileSize
                        // and MaxBackupFiles get no range check.
                        case "MaxLogFileSize": if (long.TryParse(parts[1].Trim(), out var mls)) MaxLogFileSize = mls; break;
                        case "MaxBackupFiles": if (int.TryParse(parts[1].Trim(), out var mbf)) MaxBackupFiles = mbf; break;
                        case "IncludeMilliseconds": IncludeMilliseconds = bool.TryParse(parts[1].Trim(), out var ims) && ims; break;
                        case "IncludeStackTraceForCritical": IncludeStackTraceForCritical = bool.TryParse(parts[1].Trim(), out var istfc) && istfc; break;
                        // The level filters use !TryParse || value, so unreadable text turns them
                        // on: "LogMinor=yes" gives true and only a readable false disables a
                        // level.
                        case "LogSuccess": LogSuccess = !bool.TryParse(parts[1].Trim(), out var ls) || ls; break;
                        case "LogMinor": LogMinor = !bool.TryParse(parts[1].Trim(), out var lm) || lm; break;
                        case "LogCritical": LogCritical = !bool.TryParse(parts[1].Trim(), out var lc) || lc; break;
                        case "LogUnknown": LogUnknown = !bool.TryParse(parts[1].Trim(), out var lu) || lu; break;
                        case "AutoRefreshEnabled": AutoRefreshEnabled = bool.TryParse(parts[1].Trim(), out var are) && are; break;
                        // Clamped: 0 becomes 1, 120 becomes 60, 5 stays 5.
                        case "AutoRefreshSeconds": if (int.TryParse(parts[1].Trim(), out var ars)) AutoRefreshSeconds = Math.Max(1, Math.Min(60, ars)); break;
                    }
                }
            }
            catch { }
        }

        public static void SaveSettings()
        {
            // Overwrites the whole file with every option; write failures are swallowed.
            try
            {
                string settingsFile = GetSettingsPath();
                var lines = new[]
                {
                    $"DebugEnabled={DebugEnabled}",
                    $"MirrorToConsole={MirrorToConsole}",
                    $"MaxLogFileSize={MaxLogFileSize}",
                    $"MaxBackupFiles={MaxBackupFiles}",
                    $"IncludeMilliseconds={IncludeMilliseconds}",
                    $"IncludeStackTraceForCritical={IncludeStackTraceForCritical}",
                    $"LogSuccess={LogSuccess}",
                    $"LogMinor={LogMinor}",
                    $"LogCritical={LogCritical}",
                    $"LogUnknown={LogUnknown}",
                    $"AutoRefreshEnabled={AutoRefreshEnabled}",
                    $"AutoRefreshSeconds={AutoRefreshSeconds}"
                };
                File.WriteAllLines(settingsFile, lines);
            }
            catch { }
        }

        private static void RotateLogIfNeeded()
        {
            try
            {
                // Nothing to rotate before Initialize or before the first line has created the
                // file.
                if (string.IsNullOrEmpty(_currentLogFile)) return;
                if (!File.Exists(_currentLogFile)) return;

                FileInfo fileInfo = new FileInfo(_currentLogFile);
                // Rotates at or above the limit, not only above it.
                if (fileInfo.Length < MaxLogFileSize) return;

                // Rotate backups
                for (int i = MaxBackupFiles - 1; i >= 1; i--)
                {
                    // Slots shift from the highest down so each move lands in a slot already
                    // emptied: with MaxBackupFiles 3, .2 replaces .3, then .1 moves to .2, and the
                    // old .3 is deleted.
                    string oldFile = $"{_currentLogFile}.{i}";
                    string newFile = $"{_currentLogFile}.{i + 1}";
                    
                    if (File.Exists(oldFile))
                    {
                        if (File.Exists(newFile)) File.Delete(newFile);
                        File.Move(oldFile, newFile);
                    }
                }

                // Rotate current file
                string newBackup = _currentLogFile + ".1";
                // After this move the live file is gone, so Log's append creates a fresh one.
                if (File.Exists(newBackup)) File.Delete(newBackup);
                File.Move(_currentLogFile, newBackup);
            }
            catch (Exception ex)
            {
                // A failed move leaves the live file in place, and Log still appends to it
                // afterwards.
                MelonLogger.Warning($"[DopeBank] Log rotation failed: {ex.Message}");
            }
        }

        public static void Log(LogLevel level, LogModule module, string message, string? details = null, Exception? ex = null)
        {
            // Check if this log level is enabled
            bool shouldLog = level switch
            {
                LogLevel.SUCCESS => LogSuccess,
                LogLevel.MINOR => LogMinor,
                LogLevel.CRITICAL => LogCritical,
                LogLevel.UNKNOWN => LogUnknown,
                _ => true
            };

            // The level switch falls back to true for values outside the four named levels.
            // StackTrace is set only for CRITICAL with IncludeStackTraceForCritical on and an
            // exception passed, so Critical calls without an exception carry none.
            var entry = new LogEntry
            {
                Timestamp = DateTime.Now,
                Level = level,
                Module = module,
                Message = message,
                Details = details,
                StackTrace = (level == LogLevel.CRITICAL && IncludeStackTraceForCritical && ex != null) 
                    ? ex.StackTrace?.Split('\n').FirstOrDefault()?.Trim() 
                    : null
            };

            // Add to buffer for UI
            lock (_bufferLock)
            {
                // The buffer is filled before any filter check, so disabled levels and debug-off
                // sessions still appear in GetRecentLogs. Trimming removes from the front: at 1001
                // entries the single oldest goes, leaving 1000.
                _logBuffer.Add(entry);
                if (_logBuffer.Count > _maxBufferSize)
                {
                    _logBuffer.RemoveRange(0, _logBuffer.Count - _maxBufferSize);
                }
            }

            // Only write to file if debug mode enabled
            if (!DebugEnabled || !shouldLog) return;

            // Errors from rotation, formatting, appending and mirroring are swallowed here so they
            // do not reach callers.
            try
            {
                RotateLogIfNeeded();
                var logLine = entry.ToString();
                File.AppendAllText(_currentLogFile, logLine + Environment.NewLine);

                // An exception in AppendAllText jumps past this, so mirroring happens only after a
                // successful write.
                if (MirrorToConsole)
                {
                    switch (level)
                    {
                        case LogLevel.SUCCESS: MelonLogger.Msg(logLine); break;
                        case LogLevel.MINOR: MelonLogger.Warning(logLine); break;
                        case LogLevel.CRITICAL: MelonLogger.Error(logLine); break;
                        case LogLevel.UNKNOWN: MelonLogger.Msg(logLine); break;
                    }
                }
            }
            catch { }
        }

        // === CONVENIENCE METHODS BY LEVEL ===

        public static void Success(LogModule module, string message, string? details = null)
        {
            Log(LogLevel.SUCCESS, module, message, details);
        }

        public static void Minor(LogModule module, string message, string? details = null)
        {
            Log(LogLevel.MINOR, module, message, details);
        }

        public static void Critical(LogModule module, string message, Exception? ex = null)
        {
            // Sends ex.Message as Details and the exception for the stack line; a null exception
            // gives null Details and no stack.
            Log(LogLevel.CRITICAL, module, message, ex?.Message, ex);
        }

        public static void Critical(LogModule module, string message, string details, Exception? ex = null)
        {
            // Chosen when the third argument is a string, so Details is that string and the
            // exception contributes only its stack line, not its message.
            Log(LogLevel.CRITICAL, module, message, details, ex);
        }

        public static void Unknown(LogModule module, string message, string? details = null)
        {
            Log(LogLevel.UNKNOWN, module, message, details);
        }

        public static void Info(LogModule module, string message, string? details = null)
        {
            // Writes at UNKNOWN, exactly like Unknown, so it follows LogUnknown and counts as
            // UNKNOWN in files and stats.
            Log(LogLevel.UNKNOWN, module, message, details);
        }

        // === MODULE-SPECIFIC CONVENIENCE METHODS ===

        // Init
        public static void InitSuccess(string component, string? details = null)
        {
            // The helpers below all route through the level methods, so their entries obey the
            // same filters; each fixes the module, message and a comma-separated key=value Details
            // string.
            Success(LogModule.INIT, $"{component} initialized", details);
        }

        public static void InitFailed(string component, Exception ex)
        {
            Critical(LogModule.INIT, $"{component} initialization failed", ex);
        }

        // Auth
        public static void AuthSuccess(string username)
        {
            Success(LogModule.AUTH, "User logged in", $"Username={username}");
        }

        public static void AuthFailed(string username, string reason)
        {
            Minor(LogModule.AUTH, "Login failed", $"Username={username}, Reason={reason}");
        }

        public static void AuthLogout(string username)
        {
            Success(LogModule.AUTH, "User logged out", $"Username={username}");
        }

        // Banking
        public static void BankDeposit(string accountNumber, float amount, float newBalance, string? source = null)
        {
            // Amounts print as a literal $ plus the N2 format, two decimals with the current
            // culture's separators, for example $1,234.50 under en-US. Source is appended whenever
            // it is not null, so an empty string still adds ", Source=".
            Success(LogModule.TRANS, "Deposit successful", 
                $"Account={accountNumber}, Amount=${amount:N2}, NewBalance=${newBalance:N2}" + (source != null ? $", Source={source}" : ""));
        }

        public static void BankWithdrawal(string accountNumber, float amount, float newBalance, string? destination = null)
        {
            Success(LogModule.TRANS, "Withdrawal successful", 
                $"Account={accountNumber}, Amount=${amount:N2}, NewBalance=${newBalance:N2}" + (destination != null ? $", Destination={destination}" : ""));
        }

        public static void BankTransfer(string fromAccount, string toAccount, float amount)
        {
            Success(LogModule.TRANS, "Transfer successful", 
                $"From={fromAccount}, To={toAccount}, Amount=${amount:N2}");
        }

        public static void BankInsufficientFunds(string accountNumber, float requested, float available)
        {
            Minor(LogModule.TRANS, "Insufficient funds", 
                $"Account={accountNumber}, Requested=${requested:N2}, Available=${available:N2}");
        }

        // Loans
        public static void LoanCreated(string accountNumber, float principal, float interestRate, int termDays)
        {
            // P2 multiplies by 100, so a rate of 0.05 prints as 5.00 with a percent sign, while a
            // rate of 5 would print as 500.00.
            Success(LogModule.LOAN, "Loan created", 
                $"Account={accountNumber}, Principal=${principal:N2}, Rate={interestRate:P2}, Term={termDays} days");
        }

        public static void LoanPayment(string accountNumber, float amount, float remaining)
        {
            Success(LogModule.LOAN, "Loan payment processed", 
                $"Account={accountNumber}, Payment=${amount:N2}, Remaining=${remaining:N2}");
        }

        public static void LoanDenied(string accountNumber, string reason)
        {
            Minor(LogModule.LOAN, "Loan denied", $"Account={accountNumber}, Reason={reason}");
        }

        // Vault
        public static void VaultDeposit(string itemName, int quantity, string? quality = null)
        {
            // Quality is appended only when not null.
            Success(LogModule.VAULT, "Item deposited to vault", 
                $"Item={itemName}, Qty={quantity}" + (quality != null ? $", Quality={quality}" : ""));
        }

        public static void VaultWithdraw(string itemName, int quantity)
        {
            Success(LogModule.VAULT, "Item withdrawn from vault", 
                $"Item={itemName}, Qty={quantity}");
        }

        public static void VaultUpgrade(string upgradeType, string newValue, float cost)
        {
            Success(LogModule.VAULT, "Vault upgraded", 
                $"Type={upgradeType}, NewValue={newValue}, Cost=${cost:N2}");
        }

        public static void VaultFull(string itemName)
        {
            Minor(LogModule.VAULT, "Vault full - cannot deposit", $"Item={itemName}");
        }

        // Crypto
        public static void CryptoBuy(string symbol, float quantity, float price, float totalCost)
        {
            // N4 keeps four decimals, so a quantity of 0.123456 prints as 0.1235.
            Success(LogModule.CRYPTO, "Crypto purchased", 
                $"Symbol={symbol}, Qty={quantity:N4}, Price=${price:N2}, Total=${totalCost:N2}");
        }

        public static void CryptoSell(string symbol, float quantity, float price, float totalValue)
        {
            Success(LogModule.CRYPTO, "Crypto sold", 
                $"Symbol={symbol}, Qty={quantity:N4}, Price=${price:N2}, Total=${totalValue:N2}");
        }

        public static void CryptoPriceUpdate(int symbolCount)
        {
            Success(LogModule.CRYPTO, "Crypto prices updated", $"SymbolCount={symbolCount}");
        }

        public static void CryptoPrediction(string symbol, string direction, float amount, bool won = false, float payout = 0)
        {
            // With won false the payout argument is ignored and the entry reads Prediction placed.
            Success(LogModule.CRYPTO, won ? "Prediction won" : "Prediction placed", 
                $"Symbol={symbol}, Direction={direction}, Amount=${amount:N2}" + (won ? $", Payout=${payout:N2}" : ""));
        }

        // Games
        public static void GameStart(string gameName, float betAmount)
        {
            Success(LogModule.GAMES, "Game started", $"Game={gameName}, Bet=${betAmount:N2}");
        }

        public static void GameEnd(string gameName, bool won, float payout)
        {
            // Message and Result both come from won, and Payout prints even for a loss.
            Success(LogModule.GAMES, won ? "Game won" : "Game lost", 
                $"Game={gameName}, Result={(won ? "WIN" : "LOSS")}, Payout=${payout:N2}");
        }

        // Settings
        public static void SettingsLoaded(string settingsName, string? username = null)
        {
            // A null username omits the User part.
            Success(LogModule.SETTINGS, "Settings loaded", $"Settings={settingsName}" + (username != null ? $", User={username}" : ""));
        }

        public static void SettingsSaved(string settingsName, string? username = null)
        {
            Success(LogModule.SETTINGS, "Settings saved", $"Settings={settingsName}" + (username != null ? $", User={username}" : ""));
        }

        public static void SettingsLoadFailed(string settingsName, Exception ex)
        {
            Critical(LogModule.SETTINGS, $"Failed to load settings: {settingsName}", ex);
        }

        public static void SettingsSaveFailed(string settingsName, Exception ex)
        {
            Critical(LogModule.SETTINGS, $"Failed to save settings: {settingsName}", ex);
        }

        // File I/O
        public static void FileRead(string filename)
        {
            // Path.GetFileName keeps only the name, not the folder.
            Success(LogModule.IO, "File read", $"File={Path.GetFileName(filename)}");
        }

        public static void FileWrite(string filename)
        {
            Success(LogModule.IO, "File written", $"File={Path.GetFileName(filename)}");
        }

        public static void FileError(string operation, string filename, Exception ex)
        {
            // Uses the string-details overload, so Details holds the file name and the exception's
            // message does not appear.
            Critical(LogModule.IO, $"File {operation} failed", $"File={Path.GetFileName(filename)}", ex);
        }

        // UI
        public static void UIPageOpened(string pageName)
        {
            Success(LogModule.UI, "Page opened", $"Page={pageName}");
        }

        public static void UIModalOpened(string modalName)
        {
            Success(LogModule.UI, "Modal opened", $"Modal={modalName}");
        }

        public static void UIError(string component, Exception ex)
        {
            // Uses the exception overload, so Details is ex.Message.
            Critical(LogModule.UI, $"UI error in {component}", ex);
        }

        // Security
        public static void SecurityEncrypted(string dataType)
        {
            Success(LogModule.SECURITY, "Data encrypted", $"Type={dataType}");
        }

        public static void SecurityDecrypted(string dataType)
        {
            Success(LogModule.SECURITY, "Data decrypted", $"Type={dataType}");
        }

        public static void SecurityTamperDetected(string username)
        {
            // A string third argument binds to the details overload with no exception, so this
            // entry carries the username and no stack line.
            Critical(LogModule.SECURITY, "TAMPERING DETECTED - Account closed", $"Username={username}");
        }

        // Recurring Transfers
        public static void RecurringCreated(string from, string to, float amount, string frequency)
        {
            Success(LogModule.RECURRING, "Recurring transfer created", 
                $"From={from}, To={to}, Amount=${amount:N2}, Freq={frequency}");
        }

        public static void RecurringExecuted(string from, string to, float amount)
        {
            Success(LogModule.RECURRING, "Recurring transfer executed", 
                $"From={from}, To={to}, Amount=${amount:N2}");
        }

        public static void RecurringSkipped(string from, string to, string reason)
        {
            Minor(LogModule.RECURRING, "Recurring transfer skipped", 
                $"From={from}, To={to}, Reason={reason}");
        }

        // Minimap
        public static void MinimapEnabled()
        {
            // No details, so the file line ends right after the message.
            Success(LogModule.MINIMAP, "Minimap enabled");
        }

        public static void MinimapDisabled()
        {
            Success(LogModule.MINIMAP, "Minimap disabled");
        }

        public static void MinimapMarkerAdded(string markerType, string name)
        {
            Success(LogModule.MINIMAP, "Marker added", $"Type={markerType}, Name={name}");
        }

        // Cameras
        public static void CameraPlaced(string cameraName, string location)
        {
            Success(LogModule.CAMERA, "Camera placed", $"Name={cameraName}, Location={location}");
        }

        public static void CameraRemoved(string cameraName)
        {
            Success(LogModule.CAMERA, "Camera removed", $"Name={cameraName}");
        }

        public static void CameraViewing(string cameraName)
        {
            Success(LogModule.CAMERA, "Viewing camera", $"Name={cameraName}");
        }

        // Contact (Texting Bank)
        public static void ContactMessageSent(string messageType)
        {
            Success(LogModule.CONTACT, "Notification sent", $"Type={messageType}");
        }

        public static void ContactInitialized()
        {
            Success(LogModule.CONTACT, "Bank contact initialized");
        }

        // Dealer Tracker
        public static void DealerTrackerUpdated(int dealerCount)
        {
            Success(LogModule.DEALER, "Dealer tracker updated", $"DealerCount={dealerCount}");
        }

        public static void DealerCashCollected(string dealerName, float amount)
        {
            Success(LogModule.DEALER, "Dealer cash collected", $"Dealer={dealerName}, Amount=${amount:N2}");
        }

        // === READ LOG FILE FOR UI ===
        
        /// <summary>
        /// Read logs from the current session file for display in debug menu
        /// </summary>
        public static List<LogEntry> ReadLogFile(int maxLines = 1000)
        {
            // Reads the whole live file but parses only the last maxLines raw lines: with 1500
            // lines and maxLines 1000 parsing starts at index 500. Unparsable lines are dropped,
            // rotated backups are not read, and a missing file or read error gives an empty list.
            // Unlike the memory buffer, the file holds only lines that passed DebugEnabled and the
            // level filters.
            var entries = new List<LogEntry>();
            try
            {
                if (string.IsNullOrEmpty(_currentLogFile) || !File.Exists(_currentLogFile))
                    return entries;

                var lines = File.ReadAllLines(_currentLogFile);
                int startIndex = Math.Max(0, lines.Length - maxLines);
                
                for (int i = startIndex; i < lines.Length; i++)
                {
                    var entry = LogEntry.Parse(lines[i]);
                    if (entry != null)
                        entries.Add(entry);
                }
            }
            catch { }
            return entries;
        }

        /// <summary>
        /// Filter logs by level
        /// </summary>
        public static List<LogEntry> FilterByLevel(List<LogEntry> logs, LogLevel level)
        {
            // For entries rebuilt by Parse, an unreadable level already counts as SUCCESS here.
            return logs.Where(e => e.Level == level).ToList();
        }

        /// <summary>
        /// Filter logs by module
        /// </summary>
        public static List<LogEntry> FilterByModule(List<LogEntry> logs, LogModule module)
        {
            return logs.Where(e => e.Module == module).ToList();
        }

        /// <summary>
        /// Filter logs with combined criteria (level + module)
        /// </summary>
        public static List<LogEntry> Filter(List<LogEntry> logs, 
            LogLevel? level = null, 
            LogModule? module = null,
            string? searchText = null,
            DateTime? startTime = null,
            DateTime? endTime = null)
        {
            // Each given criterion narrows the result and all combine with AND; null criteria are
            // skipped, and the deferred chain runs once at ToList.
            IEnumerable<LogEntry> result = logs;
            
            if (level.HasValue)
                result = result.Where(e => e.Level == level.Value);
            
            if (module.HasValue)
                result = result.Where(e => e.Module == module.Value);
            
            // A case-insensitive substring match on Message or Details only, done by lowering both
            // sides with the invariant culture; blank or whitespace-only text applies no search.
            if (!string.IsNullOrWhiteSpace(searchText))
            {
                var search = searchText.ToLowerInvariant();
                result = result.Where(e => 
                    (e.Message?.ToLowerInvariant().Contains(search) ?? false) ||
                    (e.Details?.ToLowerInvariant().Contains(search) ?? false));
            }
            
            // Both time bounds are inclusive.
            if (startTime.HasValue)
                result = result.Where(e => e.Timestamp >= startTime.Value);
            
            if (endTime.HasValue)
                result = result.Where(e => e.Timestamp <= endTime.Value);
            
            return result.ToList();
        }

        /// <summary>
        /// Get summary stats for filtered logs
        /// </summary>
        public static (int total, int success, int minor, int critical) GetStats(List<LogEntry> logs)
        {
            // UNKNOWN entries count in total but have no field of their own: with 10 entries of
            // which 2 are UNKNOWN, the other three fields add up to 8.
            return (
                logs.Count,
                logs.Count(e => e.Level == LogLevel.SUCCESS),
                logs.Count(e => e.Level == LogLevel.MINOR),
                logs.Count(e => e.Level == LogLevel.CRITICAL)
            );
        }

        /// <summary>
        /// Get count of logs per module
        /// </summary>
        public static Dictionary<LogModule, int> GetCountsByModule(List<LogEntry> logs)
        {
            // Only modules that occur get a key, so a module with no entries is absent rather than
            // mapped to 0 and a lookup needs TryGetValue or ContainsKey.
            return logs.GroupBy(e => e.Module)
                      .ToDictionary(g => g.Key, g => g.Count());
        }

        /// <summary>
        /// Clear the current log file (for fresh session or reset)
        /// </summary>
        public static void ClearLogFile()
        {
            // Truncates only the live file, leaving backups and the memory buffer; nothing happens
            // if the file does not exist yet. The entry logged next becomes the emptied file's
            // first line when file output is on.
            try
            {
                if (!string.IsNullOrEmpty(_currentLogFile) && File.Exists(_currentLogFile))
                {
                    File.WriteAllText(_currentLogFile, string.Empty);
                    Log(LogLevel.SUCCESS, LogModule.DEBUG, "Log file cleared");
                }
            }
            catch (Exception ex)
            {
                MelonLogger.Warning($"[DopeBank] Could not clear log file: {ex.Message}");
            }
        }

        /// <summary>
        /// Export logs to a file path
        /// </summary>
        public static void ExportLogs(string exportPath, List<LogEntry> logs)
        {
            try
            {
                // Entries format with the current TimestampFormat and one with a stack line spans
                // two lines; WriteAllLines replaces any existing file at exportPath. Failure is
                // logged at CRITICAL with the exception message as Details.
                var lines = logs.Select(e => e.ToString()).ToArray();
                File.WriteAllLines(exportPath, lines);
                Log(LogLevel.SUCCESS, LogModule.DEBUG, "Logs exported", $"Path={exportPath}, Count={logs.Count}");
            }
            catch (Exception ex)
            {
                Critical(LogModule.DEBUG, "Failed to export logs", ex);
            }
        }
    }
}
