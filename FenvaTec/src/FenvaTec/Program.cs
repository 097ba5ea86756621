/*
 * Runs as a browser native messaging host over stdin/stdout, and has a second mode, triggered by
 * the "write-manifest" argument, that writes the host manifest JSON and registers its path in the
 * registry, then exits. In host mode, Main detects the launching browser, opens a per-process log
 * file and starts the outbound queue task and the named pipe server task. It then answers the
 * browser's first framed message and keeps a background loop reading and replying to further
 * frames until stdin ends. Replies to browser requests go straight to stdout through
 * SendBrowserMessage. Strings placed on _messageQueue are filtered by browserTarget in
 * ProcessMessageQueue before being written to the same stdout. Shared state is the queue with its
 * wake-up event, the _running flag, the parent browser name and the log path guarded by _logLock.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace FenvaTec
{
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    partial class Program
    {
        /// <summary>
        /// Holds serialized JSON strings waiting to go out to the browser. ProcessMessageQueue is
        /// the reader here, and it filters each item with ShouldSendMessageToBrowser before
        /// re-serializing and writing it.
        /// </summary>
        private static readonly ConcurrentQueue<string> _messageQueue = new();
        /// <summary>
        /// Wakes ProcessMessageQueue. Anything that enqueues into _messageQueue should Set this
        /// afterwards, or the item waits up to the queue loop's 1-second timeout.
        /// </summary>
        private static readonly ManualResetEventSlim _messageEvent = new(false);
        /// <summary>
        /// Cleared to stop both the queue loop and the stdin reader loop. It is volatile so those
        /// background tasks re-read it on each pass instead of using a cached value.
        /// </summary>
        private static volatile bool _running = true;
        /// <summary>
        /// Empty until Main builds the per-process path. LogMessage calls made before that make
        /// File.AppendAllText throw, the error is swallowed, and nothing is recorded.
        /// </summary>
        private static string _logFile = "";
        /// <summary>
        /// Set once in Main, to "chrome" or "msedge" in practice. It chooses the pipe name, appears
        /// in the log file name and drives the browserTarget filter.
        /// </summary>
        private static string _parentBrowserName = "Unknown";
        /// <summary>
        /// Serializes appends from the main flow, the stdin reader task and the queue task, so
        /// lines written from different threads don't collide on the same file.
        /// </summary>
        private static readonly object _logLock = new();

        /// <summary>
        /// Deletes this program's log files from the temp folder once they have gone a week without
        /// a write. Each failure is swallowed, so cleanup can never stop the host from starting.
        /// </summary>
        private static void CleanupOldLogs()
        {
            try
            {
                var tempDir = Path.GetTempPath();
                // Both this cutoff and FileInfo.LastWriteTime are local time. With a cutoff of now
                // minus 7 days, a log last written 8 days ago is deleted and one written 6 days
                // ago is kept.
                var cutoffDate = DateTime.Now.AddDays(-7);
                // The pattern matches logs from every run and both browsers, not just this
                // process. A file that is locked or already gone is skipped by the inner catch.
                var logFiles = Directory.GetFiles(tempDir, "FenvaTec_*.log");
                
                foreach (var logFile in logFiles)
                {
                    try
                    {
                        var fileInfo = new FileInfo(logFile);
                        if (fileInfo.LastWriteTime < cutoffDate)
                        {
                            fileInfo.Delete();
                        }
                    }
                    catch { /* Ignore individual file errors */ }
                }
            }
            catch { /* Ignore cleanup errors */ }
        }

        /// <summary>
        /// Builds an access list for a named pipe that grants the current account full control by
        /// SID and read/write by account name. A new PipeSecurity starts with no rules, so only the
        /// rules added here appear in it.
        /// </summary>
        private static PipeSecurity CreatePipeSecurity()
        {
            var pipeSecurity = new PipeSecurity();
            
            // Get current user SID
            var currentUser = WindowsIdentity.GetCurrent();
            // GetCurrent returns the identity of the process token. The SID check guards against
            // an identity without a user SID, in which case only the name rule below is added.
            if (currentUser?.User != null)
            {
                // Allow full control for current user
                pipeSecurity.SetAccessRule(new PipeAccessRule(
                    currentUser.User,
                    PipeAccessRights.FullControl,
                    AccessControlType.Allow));
            }
            
            // Also allow current user name if available
            if (currentUser != null && currentUser.Name != null)
            {
                pipeSecurity.SetAccessRule(new PipeAccessRule(
                    currentUser.Name,
                    PipeAccessRights.ReadWrite,
                    AccessControlType.Allow));
            }
            
            return pipeSecurity;
        }

        /// <summary>
        /// Chooses between the one-shot manifest mode and the long-running host. In host mode the
        /// order matters: the log path must exist before logging, the queue and pipe tasks start
        /// before the first stdin read, and the reader loop starts only after the initial message
        /// has been answered.
        /// </summary>
        static async Task Main(string[] args)
        {
            try
            {
                // Special command: write native messaging host manifest and register it for Chrome + Edge
                if (args.Length >= 1 && args[0].Equals("write-manifest", StringComparison.OrdinalIgnoreCase))
                {
                    // If a plain install folder is provided as the second argument, write directly there.
                    string? installFolderArg = null;
                    // A second argument is passed on as the install folder. Without one,
                    // WriteNativeManifestFile falls back to the executable's own folder.
                    if (args.Length >= 2 && !string.IsNullOrEmpty(args[1]))
                    {
                        // Path is provided as a plain path - write directly to that folder
                        installFolderArg = args[1];
                    }
                    
                    // Exits with the writer's code, 0 or 1, so an installer can test it. The host
                    // code below never runs in this mode.
                    int writeExitCode = WriteNativeManifestFile(installFolderArg);
                    Environment.Exit(writeExitCode);
                }

                // Clean up log files older than 7 days
                CleanupOldLogs();

                // Log immediately that we're starting
                Console.Error.WriteLine($"[{DateTime.Now:HH:mm:ss.fff}] Native host process starting, PID: {Process.GetCurrentProcess().Id}");

                // Detect which browser launched us with comprehensive fallback
                try
                {
                    // The detected name picks both the log file name and the pipe name, so two
                    // browsers launching the host at once get separate files and pipes.
                    _parentBrowserName = GetParentProcessName();
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine($"[{DateTime.Now:HH:mm:ss.fff}] Error detecting parent process: {ex.Message}");
                    // Keeps the name inside the two values the rest of the code expects, so the
                    // pipe name and target filter still work.
                    _parentBrowserName = "chrome"; // Default fallback
                }

                // Set log file location with browser identifier
                _logFile = Path.Combine(Path.GetTempPath(), $"FenvaTec_{_parentBrowserName}_{Process.GetCurrentProcess().Id}.log");

                try
                {
                    // LogMessage already swallows its own errors, so this catch only reports
                    // exceptions raised while building the message.
                    LogMessage($"CalmeLin Native Messaging Host starting... (Parent Process: {_parentBrowserName})");
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine($"[{DateTime.Now:HH:mm:ss.fff}] Error writing to log file: {ex.Message}");
                }

                // Raw streams are used instead of Console.In and Console.Out because native
                // messaging frames carry a binary length prefix and are not text lines.
                var stdin = Console.OpenStandardInput();
                var stdout = Console.OpenStandardOutput();

                // Start message queue processor immediately
                _ = Task.Run(() => ProcessMessageQueue(stdout));

                // Create browser-specific pipe name using just the process ID
                var currentPid = Process.GetCurrentProcess().Id;
                // Any name other than "msedge" maps to the chrome prefix. A host launched by Edge
                // with PID 4242 listens on CalmeLinExtensionPipe_msedge_4242.
                var pipeName = _parentBrowserName switch
                {
                    "chrome" => $"CalmeLinExtensionPipe_chrome_{currentPid}",
                    "msedge" => $"CalmeLinExtensionPipe_msedge_{currentPid}",
                    _ => $"CalmeLinExtensionPipe_chrome_{currentPid}"
                };

                // The pipe task below and the queue task above are both started without being
                // awaited, so their exceptions are not observed by Main.
                LogMessage($"Starting named pipe server: {pipeName}");

                // Start named pipe server in background immediately
                _ = Task.Run(() => StartNamedPipeServer(pipeName));

                // Process the initial message from the browser that launched us.
                await ProcessInitialBrowserConnection(stdin, stdout);

                // Now start the continuous message reader loop to process any remaining messages.
                // This will keep the host alive as long as the browser has an open port and is sending messages.
                _ = Task.Run(async () =>
                {
                    // Owns stdin after the initial message. Reading and replying happen in
                    // sequence, so frames are handled one at a time and in arrival order.
                    try
                    {
                        while (_running)
                        {
                            var message = await ReadBrowserMessage(stdin);
                            // ReadBrowserMessage returns null on EOF, but also on a length outside
                            // 1..1048576, on malformed JSON and on any read exception. Each of
                            // these ends the process here with code 0.
                            if (message == null)
                            {
                                // Browser closed stdin - immediately shutdown to prevent orphaned process
                                LogMessage("Browser stdin EOF detected (monitor). Initiating shutdown.");
                                _running = false;
                                try { LogMessage("Shutting down due to browser exit"); } catch { }
                                // Environment.Exit ends the whole process, including the pipe and
                                // queue tasks, without waiting for them.
                                Environment.Exit(0);
                            }
                            else
                            {
                                await ProcessIncomingMessage(message.Value, stdout);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        LogMessage($"Stdin monitor error: {ex.Message}");
                        // Attempt graceful shutdown on monitor failure
                        _running = false;
                        // Exit code 1 separates a failure in the reader loop from the normal EOF
                        // exit above.
                        try { Environment.Exit(1); } catch { }
                    }
                });

                // Main then waits forever, so the process ends only through one of the
                // Environment.Exit calls.
                LogMessage("Initial browser connection processed. Native host ready for messages...");

                // Keep the main process alive indefinitely.
                // The process will terminate when the browser closes the stdin/stdout pipes.
                await Task.Delay(Timeout.Infinite);
            }
            catch (Exception ex)
            {
                // Also catches failures in the write-manifest branch before its own exit, such as
                // an exception thrown while reading the arguments.
                var errorMessage = "Main error: " + ex.Message + "\n" + ex.StackTrace;
                try { LogMessage(errorMessage); } catch { }
                Console.Error.WriteLine($"[{DateTime.Now:HH:mm:ss.fff}] {errorMessage}");
                Environment.Exit(1);
            }
        }

        /// <summary>
        /// Reads and answers exactly one frame before the main loop starts. An EOF or error here is
        /// only logged, and the later reader loop then decides whether to exit.
        /// </summary>
        private static async Task ProcessInitialBrowserConnection(Stream stdin, Stream stdout)
        {
            LogMessage("Waiting for initial browser connection message...");
            try
            {
                // A null here covers EOF, a bad length and bad JSON alike. Only the log line tells
                // them apart.
                var message = await ReadBrowserMessage(stdin);

                if (message != null)
                {
                    LogMessage("Received initial browser message");
                    await ProcessIncomingMessage(message.Value, stdout);
                }
                else
                {
                    LogMessage("No initial message from browser (EOF detected)");
                }
            }
            catch (Exception ex)
            {
                LogMessage($"Error during initial browser connection: {ex.Message}");
            }
        }

        /// <summary>
        /// Returns "chrome" or "msedge" using three checks in order: the parent process name, then
        /// the crashpad environment variables, then a count of browser-related environment
        /// variables. The result is "chrome" whenever nothing decides.
        /// </summary>
        private static string GetParentProcessName()
        {
            try
            {
                // Primary detection: Use parent process information
                var parent = Process.GetCurrentProcess().Parent();
                if (parent != null)
                {
                    // Lower-casing makes the substring tests case-insensitive, so a parent named
                    // "MSEdge" is matched.
                    var parentName = parent.ProcessName?.ToLowerInvariant() ?? "";
                    // The "edge" test already covers "msedge", and it runs before the chrome test,
                    // so a name containing both words is reported as Edge.
                    if (parentName.Contains("msedge") || parentName.Contains("edge"))
                    {
                        return "msedge";
                    }
                    else if (parentName.Contains("chrome"))
                    {
                        return "chrome";
                    }
                }
            }
            catch
            {
                // Ignore parent detection errors and continue to fallbacks
            }

            try
            {
                // Secondary detection: Check for crashpad pipe names (Chromium-based browsers)
                var chromeCrashpadPipe = Environment.GetEnvironmentVariable("CHROME_CRASHPAD_PIPE_NAME");
                // Inherited environment variables are used when the parent process can't be read
                // or has an unrelated name, for example when the host was started through an
                // intermediate process.
                var msedgeCrashpadPipe = Environment.GetEnvironmentVariable("EDGE_CRASHPAD_PIPE_NAME");

                // The chrome variable is checked first, so if both are set the result is "chrome".
                if (!string.IsNullOrEmpty(chromeCrashpadPipe))
                {
                    return "chrome";
                }
                else if (!string.IsNullOrEmpty(msedgeCrashpadPipe))
                {
                    return "msedge";
                }

                // Third detection: Check for any environment variables containing browser names
                var envVars = Environment.GetEnvironmentVariables();
                int edgeCount = 0;
                int chromeCount = 0;

                // Edge scoring looks at keys and values, while Chrome scoring looks at keys only
                // and skips crashpad keys. Each variable adds at most one to each count. With
                // three Edge-matching variables and one chrome key the result is "msedge". A tie,
                // including 0 to 0, gives "chrome".
                foreach (var key in envVars.Keys)
                {
                    var keyStr = key.ToString() ?? "";
                    var valueStr = envVars[key]?.ToString() ?? "";

                    // Count Edge-specific environment variables
                    if (keyStr.ToLowerInvariant().Contains("msedge") ||
                        valueStr.ToLowerInvariant().Contains("msedge") ||
                        valueStr.ToLowerInvariant().Contains("edge"))
                    {
                        edgeCount++;
                    }

                    // Count Chrome-specific environment variables
                    if (keyStr.ToLowerInvariant().Contains("chrome") && !keyStr.ToLowerInvariant().Contains("crashpad"))
                    {
                        chromeCount++;
                    }
                }

                // Return browser with more matching environment variables
                if (edgeCount > chromeCount)
                {
                    return "msedge";
                }
                else
                {
                    return "chrome"; // Default fallback
                }
            }
            catch
            {
                // If all detection methods fail, return default
                return "chrome";
            }
        }

        /// <summary>
        /// Reads one native messaging frame, a 4-byte length followed by that many UTF-8 JSON
        /// bytes, and returns the parsed root element. It returns null for EOF, invalid length, a
        /// parse failure or any other exception, so callers can't tell these cases apart.
        /// </summary>
        private static async Task<JsonElement?> ReadBrowserMessage(Stream stdin)
        {
            try
            {
                // Read 4-byte little-endian message length
                var lengthBytes = new byte[4];
                int bytesRead = 0;
                // ReadAsync may return fewer bytes than requested, so it loops until the header is
                // complete. A 0 return means stdin closed, even partway through the header.
                while (bytesRead < 4)
                {
                    int read = await stdin.ReadAsync(lengthBytes, bytesRead, 4 - bytesRead);
                    if (read == 0)
                    {
                        LogMessage($"Browser stdin EOF detected while reading length header (read {bytesRead} of 4 bytes)");
                        return null;
                    }
                    bytesRead += read;
                }

                // BitConverter uses the machine's byte order, which is little-endian on the x86
                // and x64 Windows targets this host is built for, matching the protocol header.
                var messageLength = BitConverter.ToInt32(lengthBytes, 0);
                // Caps the frame at 1048576 bytes. Zero, negative or larger values return null
                // without reading the body, so the stream is left partway through that frame.
                if (messageLength <= 0 || messageLength > 1024 * 1024)
                {
                    LogMessage($"Invalid message length: {messageLength}");
                    return null;
                }

                // Read message content
                var messageBytes = new byte[messageLength];
                bytesRead = 0;
                while (bytesRead < messageLength)
                {
                    int read = await stdin.ReadAsync(messageBytes, bytesRead, messageLength - bytesRead);
                    if (read == 0)
                    {
                        LogMessage($"Browser stdin EOF detected while reading message content (read {bytesRead} of {messageLength} bytes)");
                        return null;
                    }
                    bytesRead += read;
                }

                // Decode UTF-8 and parse JSON
                var messageString = Encoding.UTF8.GetString(messageBytes);
                LogMessage($"Received browser message");

                // A non-JSON body throws JsonException, which is logged below and turned into
                // null.
                return JsonSerializer.Deserialize<JsonElement>(messageString, SourceGenerationContext.Default.JsonElement);
            }
            catch (Exception ex)
            {
                LogMessage($"Error reading browser message: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Answers a browser request according to its "type" string. Unknown types get an error
        /// reply, and a message with no type gets no reply at all.
        /// </summary>
        private static async Task ProcessIncomingMessage(JsonElement message, Stream stdout)
        {
            try
            {
                // TryGetProperty throws if the root is not an object, for example an array. That
                // throw is caught below, so no reply is sent.
                if (message.TryGetProperty("type", out var typeElement))
                {
                    // A JSON null type gives a null string and falls to the error reply. A number
                    // or other non-string type makes GetString throw, which is caught below.
                    var messageType = typeElement.GetString();
                    LogMessage($"Processing message type: {messageType}");

                    // Handle simple message types directly
                    var responseMessage = messageType switch
                    {
                        "ping" => new Dictionary<string, object> { ["type"] = "pong", ["timestamp"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() },
                        "register" => new Dictionary<string, object> { ["type"] = "registered", ["status"] = "success" },
                        "heartbeat" => new Dictionary<string, object> { ["type"] = "heartbeat_ack", ["timestamp"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() },
                        _ => new Dictionary<string, object> { ["type"] = "error", ["message"] = "Unknown message type" }
                    };

                    // Replies go straight to stdout, bypassing _messageQueue and its browserTarget
                    // filter.
                    await SendBrowserMessage(responseMessage, stdout);
                }
                else
                {
                    LogMessage($"Received message without 'type' property");
                }
            }
            catch (Exception ex)
            {
                LogMessage($"Message processing error: {ex.Message}");
            }
        }

        /// <summary>
        /// Writes one frame: the 4-byte length in machine byte order, then the UTF-8 JSON. The full
        /// JSON is logged before it is sent.
        /// </summary>
        private static async Task SendBrowserMessage(object message, Stream stdout)
        {
            var json = JsonSerializer.Serialize(message, SourceGenerationContext.Default.Object);
            var bytes = Encoding.UTF8.GetBytes(json);
            // The length counts UTF-8 bytes, not characters. For {"type":"pong"} that is 15 bytes,
            // so the prefix bytes are 0F 00 00 00.
            var lengthBytes = BitConverter.GetBytes(bytes.Length);

            LogMessage($"Sending message to browser (length: {bytes.Length} bytes): {json}");

            // Write 4-byte length prefix
            await stdout.WriteAsync(lengthBytes, 0, 4);

            // Write message content
            await stdout.WriteAsync(bytes, 0, bytes.Length);
            // Flushing pushes the frame through any buffering right away instead of leaving it
            // held until more output arrives.
            await stdout.FlushAsync();

            LogMessage("Message written to stdout and flushed");
        }

        /// <summary>
        /// Drains _messageQueue to stdout for as long as _running stays true. Each item is filtered
        /// by browserTarget, round-tripped through JSON serialization and written as a frame.
        /// </summary>
        private static async Task ProcessMessageQueue(Stream stdout)
        {
            while (_running)
            {
                // The 1-second timeout lets the loop re-check _running even when no Set arrives.
                _messageEvent.Wait(1000); // Wait for messages or timeout
                // Reset comes before draining. A message whose Set lands between Wait and Reset is
                // still picked up by the drain below, and one that arrives after the drain leaves
                // the event set for the next Wait.
                _messageEvent.Reset();

                // Process queued messages
                while (_messageQueue.TryDequeue(out var message))
                {
                    try
                    {
                        LogMessage($"Dequeued message from queue: {message}");

                        // Check if this message should be sent to our browser instance
                        if (ShouldSendMessageToBrowser(message))
                        {
                            LogMessage($"Message passes browser target filter, deserializing...");
                            // Deserializing and re-serializing the accepted string keeps the
                            // browserTarget field in the outgoing message. A JSON null literal
                            // gives null and is only logged.
                            var msgObj = JsonSerializer.Deserialize<object>(message, SourceGenerationContext.Default.Object);
                            if (msgObj != null)
                            {
                                LogMessage($"Message deserialized successfully, sending to browser...");
                                await SendBrowserMessage(msgObj, stdout);
                            }
                            else
                            {
                                LogMessage($"ERROR: Message deserialized to null");
                            }
                        }
                        else
                        {
                            LogMessage($"Message filtered - not intended for this browser ({_parentBrowserName})");
                        }
                    }
                    catch (Exception ex)
                    {
                        LogMessage($"Queue message send error: {ex.Message}\nStack trace: {ex.StackTrace}");
                    }
                }
            }
        }

        /// <summary>
        /// Normalizes an install-folder argument that may carry quotes, padding or trailing
        /// slashes. Blank input gives an empty string, which the caller treats as "use the raw
        /// argument".
        /// </summary>
        private static string SanitizeInstallFolderArgument(string? rawPath)
        {
            if (string.IsNullOrWhiteSpace(rawPath))
            {
                return string.Empty;
            }

            // Trim whitespace first
            var sanitized = rawPath.Trim();
            
            // Handle quoted paths - check if path contains quotes and extract inner path
            if (sanitized.Contains('"'))
            {
                // Keeps the text between the outermost pair of quotes. For  "C:\Apps\Host\" extra,
                // firstQuote is 1 and lastQuote is 15, so C:\Apps\Host\ is kept and the trailing
                // text is dropped.
                int firstQuote = sanitized.IndexOf('"');
                int lastQuote = sanitized.LastIndexOf('"');
                if (lastQuote > firstQuote)
                {
                    sanitized = sanitized.Substring(firstQuote + 1, lastQuote - firstQuote - 1);
                }
                else
                {
                    // Only one quote found, remove it
                    sanitized = sanitized.Replace("\"", string.Empty);
                }
            }
            
            // Trim whitespace and quotes again after removing quotes
            sanitized = sanitized.Trim().Trim('"');  // Handle edge case: ' path' -> 'path'
            
            // Remove trailing backslashes/slashes before normalizing, but keep a drive root's own (C:\)
            sanitized = sanitized.TrimEnd('\\', '/');
            // Trimming "C:\" leaves "C:", which Path.GetFullPath would resolve against the drive's
            // current directory. Adding the backslash back keeps it as the drive root.
            if (sanitized.Length == 2 && sanitized[1] == ':') sanitized += '\\';
            
            try
            {
                // Resolves relative segments against the current directory. On an invalid path the
                // trimmed string is returned unchanged.
                sanitized = Path.GetFullPath(sanitized);
            }
            catch
            {
                // Best-effort; fall back to what we had
            }

            return sanitized;
        }

        /// <summary>
        /// Resolves the target folder, picks the host executable name found there, writes one
        /// manifest whose name depends on that executable, and registers its path under both
        /// browsers' keys in the matching registry view. It returns 1 only if resolving or creating
        /// the folder fails. Manifest and registry errors are printed, but still give 0.
        /// </summary>
        private static int WriteNativeManifestFile(string? installFolderArg = null)
        {
            try
            {
                string dir;
                if (!string.IsNullOrEmpty(installFolderArg))
                {
                    // a folder path is provided: sanitize and use it
                    var sanitized = SanitizeInstallFolderArgument(installFolderArg);
                    // If sanitizing yields nothing, the raw argument is used as given.
                    dir = string.IsNullOrEmpty(sanitized) ? installFolderArg : sanitized;
                }
                else
                {
                    string? processPath = null;
                    try
                    {
                        // MainModule can throw or be null, for example in restricted environments.
                        // AppContext.BaseDirectory is then used instead.
                        processPath = Process.GetCurrentProcess().MainModule?.FileName;
                    }
                    catch { /* ignore failures */ }
                    if (string.IsNullOrEmpty(processPath))
                    {
                        processPath = AppContext.BaseDirectory;
                    }
                    var processDir = Path.GetDirectoryName(processPath) ?? AppContext.BaseDirectory;
                    if (string.IsNullOrEmpty(processDir))
                    {
                        throw new ArgumentException("Unable to determine executable directory");
                    }
                    dir = processDir;
                }

                // Creates the folder if missing, and does nothing if it already exists. A bad path
                // throws here and gives exit code 1.
                Directory.CreateDirectory(dir);

                // Determine executable path by checking which exists, preferring architecture-specific names
                // x64 versions first (most common), then x86, then default naming
                string exePath;
                var exePathX64 = Path.Combine(dir, "FenvaTec_x64.exe");
                var exePathX86 = Path.Combine(dir, "FenvaTec_x86.exe");
                var exePathDefault = Path.Combine(dir, "FenvaTec.exe");

                // Only existence is checked, in the order x64, x86, default. A folder holding both
                // the x64 and x86 builds is always registered as x64.
                if (File.Exists(exePathX64))
                {
                    exePath = exePathX64;
                }
                else if (File.Exists(exePathX86))
                {
                    exePath = exePathX86;
                }
                else if (File.Exists(exePathDefault))
                {
                    exePath = exePathDefault;
                }
                else
                {
                    // If none exists yet, use default naming
                    exePath = exePathDefault;
                }

                var manifestPath = Path.Combine(dir, "calmelin.nativemessaging.json");

                // Architecture-specific manifest names for write-manifest output
                var manifestPathX86 = Path.Combine(dir, "calmelin.nativemessaging_x86.json");
                var manifestPathX64 = Path.Combine(dir, "calmelin.nativemessaging_x64.json");
                
                // The allowed_origins value is written into the manifest exactly as listed here.
                var allowedOrigins = new[]
                {
                    "chrome-extension://EXTENSION_ID_PLACEHOLDER/"
                };

                // These flags later decide which manifest path is registered and in which registry
                // view.
                bool wroteX64 = false, wroteX86 = false;
                
                try
                {
                    try
                    {
                        // Determine target path from exe name
                        var targetPath = Path.GetFileName(exePath)?.ToLowerInvariant() ?? string.Empty;

                        // x64 manifest: write for x64 target_path cases
                        if (targetPath.Contains("_x64"))
                        {
                            // The manifest's path field points at the chosen executable, so the
                            // browser launches that file.
                            var manifestX64 = new NativeMessagingManifest
                            {
                                name = "calmelin.nativemessaging",
                                description = "CalmeLin Native Messaging Host for Chrome and Edge Extension",
                                path = exePath,
                                type = "stdio",
                                allowed_origins = allowedOrigins
                            };
                            var manifestJsonX64 = JsonSerializer.Serialize(manifestX64, SourceGenerationContext.Default.NativeMessagingManifest);
                            File.WriteAllText(manifestPathX64, manifestJsonX64, Encoding.UTF8);
                            Console.Error.WriteLine("Wrote x64 native messaging manifest to: " + manifestPathX64);
                            wroteX64 = true;
                        }
                        else if (targetPath.Contains("_x86") || targetPath.Contains("_ia32") || targetPath.Contains("_x32"))
                        {
                            var manifestX86 = new NativeMessagingManifest
                            {
                                name = "calmelin.nativemessaging",
                                description = "CalmeLin Native Messaging Host for Chrome and Edge Extension",
                                path = exePath,
                                type = "stdio",
                                allowed_origins = allowedOrigins
                            };
                            var manifestJsonX86 = JsonSerializer.Serialize(manifestX86, SourceGenerationContext.Default.NativeMessagingManifest);
                            File.WriteAllText(manifestPathX86, manifestJsonX86, Encoding.UTF8);
                            Console.Error.WriteLine("Wrote x86 native messaging manifest to: " + manifestPathX86);
                            wroteX86 = true;
                        }
                    }
                    catch { /* ignore individual manifest errors */ }

                    // Fall back to the default manifest name when no architecture-specific manifest was written
                    if (!wroteX64 && !wroteX86)
                    {
                        // Runs when the executable name has no architecture marker, or when
                        // writing the x64 or x86 manifest threw. In that second case, a failed x64
                        // write leaves wroteX64 false, so the default manifest is written, both
                        // flags become true, and the x64 branch below registers the default
                        // manifest path in Registry64.
                        var defaultManifest = new NativeMessagingManifest
                        {
                            name = "calmelin.nativemessaging",
                            description = "CalmeLin Native Messaging Host for Chrome and Edge Extension",
                            path = exePath,
                            type = "stdio",
                            allowed_origins = allowedOrigins
                        };
                        var manifestJson = JsonSerializer.Serialize(defaultManifest, SourceGenerationContext.Default.NativeMessagingManifest);
                        File.WriteAllText(manifestPath, manifestJson, Encoding.UTF8);
                        Console.Error.WriteLine("Wrote default native messaging manifest to: " + manifestPath);
                        wroteX64 = wroteX86 = true;
                        // Pointing both architecture paths at the default file keeps the registry
                        // branches below consistent with what was actually written.
                        manifestPathX64 = manifestPathX86 = manifestPath;
                    }

                    // Write registry for both browsers
                    var exeFileName = Path.GetFileName(exePath)?.ToLowerInvariant() ?? string.Empty;

                    // FenvaTec_x86.exe registers only in the 32-bit view, FenvaTec_x64.exe only in
                    // the 64-bit view, and any other name in both views, all with the manifest
                    // path that was just written.
                    if (exeFileName.Contains("_x64") && wroteX64)
                    {
                        // x64 exe: Register x64 manifest in Registry64
                        WriteRegistryView(RegistryView.Registry64, manifestPathX64);
                        Console.Error.WriteLine("x64 exe: Registered x64 manifest in Registry64: " + manifestPathX64);
                    }
                    else if ((exeFileName.Contains("_x86") || exeFileName.Contains("_ia32") || exeFileName.Contains("_x32")) && wroteX86)
                    {
                        // x86 exe: Register x86 manifest in Registry32 (correct architecture)
                        WriteRegistryView(RegistryView.Registry32, manifestPathX86);
                        Console.Error.WriteLine("x86 exe: Registered x86 manifest in Registry32: " + manifestPathX86);
                    }
                    else
                    {
                        // Default exe: Register in BOTH registry views
                        WriteRegistryView(RegistryView.Registry64, manifestPath);
                        WriteRegistryView(RegistryView.Registry32, manifestPath);
                        Console.Error.WriteLine("Default exe: Registered default manifest in both registry views: " + manifestPath);
                    }
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine("ERROR writing registry entries: " + ex.Message);
                }

                // Reached even if a registry write failed, since WriteRegistryView and the catch
                // above only print warnings.
                return 0;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("ERROR writing native manifest: " + ex.Message);
                return 1;
            }
        }

        /// <summary>
        /// Stores the manifest path as the default value of the host's key under both browsers'
        /// NativeMessagingHosts in HKLM, in the given registry view. Registry32 on 64-bit Windows
        /// lands in the WOW6432Node branch.
        /// </summary>
        private static void WriteRegistryView(RegistryView view, string manifestPath)
        {
            try
            {
                string chromeKey = @"SOFTWARE\Google\Chrome\NativeMessagingHosts\calmelin.nativemessaging";
                string edgeKey = @"SOFTWARE\Microsoft\Edge\NativeMessagingHosts\calmelin.nativemessaging";

                // Writing under HKLM needs administrator rights. Without them an exception is
                // raised here, printed as a warning, and not rethrown.
                using (var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
                {
                    using (var chrome = baseKey.CreateSubKey(chromeKey))
                    {
                        // A null value name writes the key's default value.
                        chrome?.SetValue(null, manifestPath, RegistryValueKind.String);
                        // Nested inside the first key's block, so if creating the first key
                        // throws, the second key is not written.
                        using (var edge = baseKey.CreateSubKey(edgeKey))
                        {
                            edge?.SetValue(null, manifestPath, RegistryValueKind.String);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine($"Warning: failed to write registry ({view}): {ex.Message}");
            }
        }

        /// <summary>
        /// Decides whether a queued message goes to this host's browser. It is false only for a
        /// string browserTarget that doesn't match, and true when the field is absent, empty or
        /// null, or when parsing fails.
        /// </summary>
        private static bool ShouldSendMessageToBrowser(string message)
        {
            try
            {
                // Parse message to check for browserTarget field
                using var doc = JsonDocument.Parse(message);
                var root = doc.RootElement;

                if (root.TryGetProperty("browserTarget", out var targetElement))
                {
                    // A numeric or object browserTarget makes GetString throw, which the catch
                    // below turns into true.
                    var target = targetElement.GetString();
                    if (string.IsNullOrEmpty(target))
                    {
                        return true; // No target specified, send to all browsers
                    }

                    // Check if target matches our browser
                    var targetLower = target.ToLowerInvariant();
                    var parentLower = _parentBrowserName.ToLowerInvariant();

                    // Target names are "chrome" and "edge", matched against "chrome" and "msedge".
                    // A host launched by Edge accepts "Edge" after lower-casing and rejects
                    // "chrome" or any other name.
                    if (targetLower == "chrome" && parentLower.Contains("chrome"))
                    {
                        LogMessage($"Message targeted for Chrome, sending to {_parentBrowserName}");
                        return true;
                    }
                    else if (targetLower == "edge" && parentLower.Contains("msedge"))
                    {
                        LogMessage($"Message targeted for Edge, sending to {_parentBrowserName}");
                        return true;
                    }
                    else
                    {
                        LogMessage($"Message target '{target}' does not match parent browser '{_parentBrowserName}'");
                        return false;
                    }
                }

                return true; // No browserTarget field, send to all
            }
            catch (Exception ex)
            {
                LogMessage($"Error parsing message for browser target: {ex.Message}");
                // A message that can't be parsed here is still sent, and then fails again at
                // deserialization in ProcessMessageQueue, where that error is logged.
                return true; // If we can't parse, send to all for safety
            }
        }

        /// <summary>
        /// Appends a timestamped line to the per-process log file. All I/O errors are swallowed, so
        /// logging can never throw into the host.
        /// </summary>
        private static void LogMessage(string message)
        {
            try
            {
                lock (_logLock)
                {
                    // Each call opens, appends to and closes the file. The lock keeps writers in
                    // this process from overlapping, but not writers in other processes.
                    File.AppendAllText(_logFile, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] {message}\r\n");
                }
            }
            catch { /* Ignore logging errors */ }
        }
    }
}
