using System;
using System.Collections.Generic;
using System.IO;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Reflection;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using System.IO.Pipes;
using System.Text;

namespace CalmeLinPop
{
    /// <summary>
    /// The attribute marks every member as Windows-only for the platform analyzer, which matches
    /// the registry, COM and named-pipe calls below.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public class Program
    {
        /// <summary>
        /// Every LogMessage call shares this path, and nothing here writes to the console, so usage
        /// and error text can only be seen in this file.
        /// </summary>
        private static string _logFile = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "CalmeLinPop.log");
        /// <summary>
        /// Serializes File.AppendAllText; the parallel connection tasks in TrySendToAllPipes log at
        /// the same time and could otherwise collide on the file, losing lines that LogMessage
        /// silently drops.
        /// </summary>
        private static readonly object _logLock = new object();

        /// <summary>
        /// Only args[0] is read, so further arguments are ignored. Parsers throw ArgumentException
        /// rather than returning a code, and the outer catch turns that, like any unhandled
        /// exception, into exit code 1.
        /// </summary>
        public static int Main(string[] args)
        {
            try
            {
                if (args.Length == 0)
                {
                    LogMessage("ERROR: Missing required parameters");
                    LogMessage("Usage: CalmeLinPop.exe \"<app>,<parameters>\"");
                    LogMessage("");
                    LogMessage("Supported Applications:");
                    LogMessage("  episys  - Episys Telephony Queue Management");
                    LogMessage("            CalmeLinPop.exe \"episys,identifier,identifierType,showRasQueue,extraInfo\"");
                    LogMessage("  dna     - DNA Relationship Module Launcher");
                    LogMessage("            CalmeLinPop.exe \"dna,shellLauncherPath,arguments\"");
                    LogMessage("  browser - Open URL in specific browser");
                    LogMessage("            CalmeLinPop.exe \"browser,browserType,url\"");
                    LogMessage("            browserType: chrome, edge, or firefox");
                    LogMessage("  webextension - Send message to CalmeLin Web Extension");
                    LogMessage("            CalmeLinPop.exe \"webextension,messageType,data[,browserTarget]\"");
                    LogMessage("            or via URL: calmelinpop://webextension,messageType?queryparams");
                    LogMessage("            browserTarget (optional): chrome or edge (if omitted, message sent to initiating browser)");
                    LogMessage("  comtest - Test COM Interop Support");
                    LogMessage("            CalmeLinPop.exe \"comtest\"");
                    LogMessage("");
                    LogMessage("Examples:");
                    LogMessage("  CalmeLinPop.exe \"episys,12345,1,T,ChangeWorkAreaTo:TellerTransactions\"");
                    LogMessage("  CalmeLinPop.exe \"dna,I:\\OSI\\ShellLauncher\\ShellLauncher.exe,/UEI=Y /CMD=\"CORE|LAUNCH|22000|Relationship Module|PERS|123456\"\"");
                    LogMessage("  CalmeLinPop.exe \"browser,chrome,https://example.com\"");
                    LogMessage("  CalmeLinPop.exe \"browser,edge,https://example.com\"");
                    LogMessage("  CalmeLinPop.exe \"comtest\"");
                    return 1;
                }

                // Parse protocol URL format: calmelinpop://params
                string input = args[0];
                
                // Remove protocol prefix if present
                if (input.StartsWith("calmelinpop://", StringComparison.OrdinalIgnoreCase))
                {
                    input = input.Substring(14); // Length of "calmelinpop://"
                }
                else if (input.StartsWith("calmelinpop:", StringComparison.OrdinalIgnoreCase))
                {
                    // Covers the opaque form, e.g. calmelinpop:dna,... becomes dna,... before
                    // decoding.
                    input = input.Substring(12); // Length of "calmelinpop:"
                }

                // URL decode the input
                input = Uri.UnescapeDataString(input);

                // Find the first comma in the URL-encoded parameter
                int firstComma = input.IndexOf(',');
                
                // Handle comtest special case
                if (input.Trim().ToLowerInvariant() == "comtest")
                {
                    // Checked before the comma test because comtest takes no parameters; the trim
                    // and lowercase let input such as ' ComTest ' match as well.
                    return HandleComTest();
                }
                
                // Decoding already happened, so an encoded %2C in a link is a real comma here and
                // splits the input just like a typed one. Input with no comma at all gets format
                // help and exit 1.
                if (firstComma == -1)
                {
                    LogMessage("ERROR: Invalid parameter format");
                    LogMessage("Expected format: \"<app>,<parameters>\"");
                    LogMessage("Examples:");
                    LogMessage("  episys: \"episys,12345,1,T,ChangeWorkAreaTo:TellerTransactions\"");
                    LogMessage("  dna:    \"dna,I:\\OSI\\ShellLauncher\\ShellLauncher.exe,/UEI=Y /CMD=\"CORE|LAUNCH|22000|Relationship Module|PERS|123456\"\"");
                    return 1;
                }

                // Extract app and parameters
                string app = input.Substring(0, firstComma).Trim().ToLowerInvariant();
                // The remainder goes to the handler untrimmed and with its inner commas intact;
                // each handler decides how to split it further.
                string parameters = input.Substring(firstComma + 1);

                // Route to appropriate handler
                switch (app)
                {
                    case "episys":
                        return HandleEpisysPop(parameters);
                    
                    case "dna":
                        return HandleDnaPop(parameters);
                    
                    case "browser":
                        return HandleBrowserPop(parameters);

                    case "webextension":
                        return HandleWebExtension(parameters);

                    // Reached only with a trailing comma such as 'comtest,', since plain 'comtest'
                    // returned earlier; anything after the comma is ignored.
                    case "comtest":
                        return HandleComTest();
                    
                    default:
                        // Unknown keys, including the empty key left by input that starts with a
                        // comma, end here with exit code 1.
                        return HandleUnsupportedApp(app);
                }
            }
            catch (Exception ex)
            {
                // Only the exception message is logged, not the stack, so a failing parser shows
                // its usage lines followed by this one.
                LogMessage($"ERROR: Unexpected error occurred: {ex.Message}");
                return 1;
            }
        }

        /// <summary>
        /// Lists four keys; comtest is accepted by Main but not listed here.
        /// </summary>
        private static int HandleUnsupportedApp(string appName)
        {
            LogMessage($"ERROR: Unsupported application '{appName}'");
            LogMessage("");
            LogMessage("Supported Applications:");
            LogMessage("  episys  - Episys Telephony Queue Management");
            LogMessage("  dna     - DNA Relationship Module Launcher");
            LogMessage("  browser - Open URL in specific browser");
            LogMessage("  webextension - Send message to CalmeLin Web Extension");
            return 1;
        }

        /// <summary>
        /// ParseEpisysParameters fills in defaults for missing fields, so failures here come only
        /// from the COM work.
        /// </summary>
        private static int HandleEpisysPop(string parameters)
        {
            var episysParameters = ParseEpisysParameters(parameters);
            return ExecuteEpisysTelephonyOperations(episysParameters);
        }

        /// <summary>
        /// A parse failure throws and reaches Main's catch, while launch failures return 1 from
        /// ExecuteDnaShellLauncher; both end as exit code 1.
        /// </summary>
        private static int HandleDnaPop(string parameters)
        {
            var dnaParameters = ParseDnaParameters(parameters);
            return ExecuteDnaShellLauncher(dnaParameters);
        }

        /// <summary>
        /// Same split as the dna route: invalid input throws in the parser, and a missing or
        /// failing browser returns 1 from the launcher.
        /// </summary>
        private static int HandleBrowserPop(string parameters)
        {
            var browserParameters = ParseBrowserParameters(parameters);
            return ExecuteBrowserLauncher(browserParameters);
        }

        /// <summary>
        /// Splits at the first comma only, so commas inside the arguments survive. For example,
        /// 'I:\x\ShellLauncher.exe, /UEI=Y /CMD="A,B"' gives the path 'I:\x\ShellLauncher.exe' and
        /// the arguments '/UEI=Y /CMD="A,B"'. Both parts are trimmed and must be non-empty;
        /// otherwise usage is logged and ArgumentException is thrown.
        /// </summary>
        private static DnaParameters ParseDnaParameters(string allParams)
        {
            // Find the FIRST comma to split shellLauncherPath from arguments
            int firstComma = allParams.IndexOf(',');
            if (firstComma == -1)
            {
                LogMessage("ERROR: DNA requires shellLauncherPath and arguments parameters");
                LogMessage("Usage: CalmeLinPop.exe \"dna,shellLauncherPath,arguments\"");
                LogMessage("Example: CalmeLinPop.exe \"dna,I:\\OSI\\ShellLauncher\\ShellLauncher.exe,/UEI=Y /CMD=\"CORE|LAUNCH|22000|Relationship Module|PERS|123456\"\"");
                throw new ArgumentException("Missing required DNA parameters");
            }

            // Extract shell launcher path (everything before first comma)
            string shellLauncherPath = allParams.Substring(0, firstComma).Trim();
            
            // Extract arguments (everything after first comma, preserving inner commas)
            string arguments = allParams.Substring(firstComma + 1).Trim();

            // Input with a comma but nothing on one side, e.g. ',args' or 'path,  ', passes the
            // first check and fails here after trimming.
            if (string.IsNullOrEmpty(shellLauncherPath) || string.IsNullOrEmpty(arguments))
            {
                LogMessage("ERROR: DNA requires shellLauncherPath and arguments parameters");
                LogMessage("Usage: CalmeLinPop.exe \"dna,shellLauncherPath,arguments\"");
                LogMessage("Example: CalmeLinPop.exe \"dna,I:\\OSI\\ShellLauncher\\ShellLauncher.exe,/UEI=Y /CMD=\"CORE|LAUNCH|22000|Relationship Module|PERS|123456\"\"");
                throw new ArgumentException("Missing required DNA parameters");
            }

            return new DnaParameters(shellLauncherPath, arguments);
        }

        /// <summary>
        /// Existence is checked before the file name, so a missing file logs 'not found' even when
        /// its name is not ShellLauncher.exe. Exceptions from Process.Start are caught and become
        /// exit code 1.
        /// </summary>
        [SupportedOSPlatform("windows")]
        private static int ExecuteDnaShellLauncher(DnaParameters parameters)
        {
            try
            {
                if (!System.IO.File.Exists(parameters.ShellLauncherPath))
                {
                    LogMessage($"ERROR: ShellLauncher not found at {parameters.ShellLauncherPath}");
                    return 1;
                }

                // A link names the launcher, so only ShellLauncher itself may be started, no other program
                if (!Path.GetFileName(parameters.ShellLauncherPath).Equals("ShellLauncher.exe", StringComparison.OrdinalIgnoreCase))
                {
                    LogMessage($"ERROR: {parameters.ShellLauncherPath} is not ShellLauncher.exe");
                    return 1;
                }

                // UseShellExecute has the Windows shell start the file, and Hidden is passed on as
                // the show request for the new process. The argument string is handed over exactly
                // as it arrived after decoding.
                var processStartInfo = new System.Diagnostics.ProcessStartInfo
                {
                    FileName = parameters.ShellLauncherPath,
                    Arguments = parameters.Arguments,
                    UseShellExecute = true,
                    WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden
                };

                LogMessage("Launching DNA Relationship Module");

                // A null return, which can happen with UseShellExecute when no new process is
                // created, counts as failure. The process is not waited on, so 0 only means the
                // start was accepted.
                var process = System.Diagnostics.Process.Start(processStartInfo);
                if (process == null)
                {
                    LogMessage("ERROR: Failed to start ShellLauncher");
                    return 1;
                }

                LogMessage("DNA ShellLauncher started successfully");
                return 0;
            }
            catch (Exception ex)
            {
                LogMessage($"ERROR: Failed to launch DNA ShellLauncher: {ex.Message}");
                return 1;
            }
        }

        private static BrowserParameters ParseBrowserParameters(string allParams)
        {
            // Find the FIRST comma to split browserType from url
            int firstComma = allParams.IndexOf(',');
            if (firstComma == -1)
            {
                LogMessage("ERROR: Browser requires browserType and url parameters");
                LogMessage("Usage: CalmeLinPop.exe \"browser,browserType,url\"");
                LogMessage("Example: CalmeLinPop.exe \"browser,chrome,https://example.com\"");
                throw new ArgumentException("Missing required browser parameters");
            }

            // Extract browser type (everything before first comma), normalize to lowercase
            string browserType = allParams.Substring(0, firstComma).Trim().ToLowerInvariant();
            
            // Extract URL (everything after first comma, preserving inner commas)
            string url = allParams.Substring(firstComma + 1).Trim();

            if (string.IsNullOrEmpty(browserType) || string.IsNullOrEmpty(url))
            {
                LogMessage("ERROR: Browser requires browserType and url parameters");
                LogMessage("Usage: CalmeLinPop.exe \"browser,browserType,url\"");
                LogMessage("Example: CalmeLinPop.exe \"browser,chrome,https://example.com\"");
                throw new ArgumentException("Missing required browser parameters");
            }

            // Validate browser type
            if (browserType != "chrome" && browserType != "edge" && browserType != "firefox")
            {
                LogMessage($"ERROR: Invalid browserType '{browserType}'. Must be: chrome, edge, or firefox");
                LogMessage("Example: CalmeLinPop.exe \"browser,chrome,https://example.com\"");
                throw new ArgumentException("Invalid browserType parameter");
            }

            return new BrowserParameters(browserType, url);
        }

        /// <summary>
        /// Maps the validated type to a vendor hint and executable name, resolves a path with
        /// FindBrowserByRegistry, and starts that executable with the URL as its only argument.
        /// Every failure is logged and returns 1.
        /// </summary>
        [SupportedOSPlatform("windows")]
        private static int ExecuteBrowserLauncher(BrowserParameters parameters)
        {
            try
            {
                string? browserPath = parameters.BrowserType switch
                {
                    "chrome" => FindBrowserByRegistry("Google\\Chrome", "chrome.exe"),
                    "edge" => FindBrowserByRegistry("Microsoft\\Edge", "msedge.exe"),
                    "firefox" => FindBrowserByRegistry("Mozilla\\Firefox", "firefox.exe"),
                    _ => null
                };

                // Null or empty means no lookup step in FindBrowserByRegistry produced an existing
                // file, including the case where one of them threw.
                if (string.IsNullOrEmpty(browserPath))
                {
                    LogMessage($"ERROR: {parameters.BrowserType} not found on this system");
                    return 1;
                }

                var processStartInfo = new System.Diagnostics.ProcessStartInfo
                {
                    FileName = browserPath,
                    // Pass the URL as a single quoted argument so it cannot add extra command-line switches
                    Arguments = "\"" + parameters.Url.Replace("\"", "%22") + "\"",
                    UseShellExecute = true
                };

                LogMessage($"Opening {parameters.BrowserType}");

                // As with the dna launch, success only means a process was started; whether the
                // page opened is not checked.
                var process = System.Diagnostics.Process.Start(processStartInfo);
                if (process == null)
                {
                    LogMessage($"ERROR: Failed to start {parameters.BrowserType}");
                    return 1;
                }

                LogMessage($"{parameters.BrowserType} launched successfully");
                return 0;
            }
            catch (Exception ex)
            {
                LogMessage($"ERROR: Failed to launch browser: {ex.Message}");
                return 1;
            }
        }

        /// <summary>
        /// Tries three sources in order and returns the first path that exists: the App Paths entry
        /// for the exe under HKLM, then StartMenuInternet entries whose name contains the vendor
        /// segment, then the main module of a running process with the same base name. One try
        /// covers all three, so an exception in an early step also skips the later ones and yields
        /// null after a logged warning.
        /// </summary>
        private static string? FindBrowserByRegistry(string browserKey, string executableName)
        {
            try
            {
                // Check standard browser registry location
                using (var key = Registry.LocalMachine.OpenSubKey($@"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\{executableName}"))
                {
                    if (key != null)
                    {
                        // GetValue(null) reads the key's default value, which for an App Paths
                        // entry holds the full executable path.
                        string? path = key.GetValue(null) as string;
                        if (!string.IsNullOrEmpty(path) && File.Exists(path))
                        {
                            return path;
                        }
                    }
                }

                // Check alternative location for some browsers
                using (var key = Registry.LocalMachine.OpenSubKey($@"SOFTWARE\Clients\StartMenuInternet"))
                {
                    if (key != null)
                    {
                        foreach (string subkeyName in key.GetSubKeyNames())
                        {
                            // browserKey.Split('\\')[0] keeps only the vendor part, e.g.
                            // 'Google\Chrome' gives 'Google', matched case-insensitively anywhere
                            // in the subkey name. So 'Microsoft\Edge' accepts any subkey
                            // containing 'Microsoft', and the first whose command points to an
                            // existing file wins.
                            if (subkeyName.IndexOf(browserKey.Split('\\')[0], StringComparison.OrdinalIgnoreCase) >= 0)
                            {
                                using (var commandKey = key.OpenSubKey($@"{subkeyName}\shell\open\command"))
                                {
                                    if (commandKey != null)
                                    {
                                        string? commandLine = commandKey.GetValue(null) as string;
                                        if (!string.IsNullOrEmpty(commandLine))
                                        {
                                            // Handles quoted and unquoted commands: '"C:\P
                                            // F\app.exe" --x' yields the text between the first
                                            // pair of quotes, while 'C:\app.exe -x' yields the
                                            // text before the first space. An unquoted path
                                            // containing spaces is therefore cut short and then
                                            // fails File.Exists.
                                            string exePath = commandLine.StartsWith('"') ? commandLine.Split('"')[1] : commandLine.Split(' ')[0];
                                            if (File.Exists(exePath))
                                            {
                                                return exePath;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }

                // Check if browser is already running
                var runningProcesses = System.Diagnostics.Process.GetProcessesByName(Path.GetFileNameWithoutExtension(executableName));
                if (runningProcesses.Length > 0)
                {
                    // Only the first process returned is examined. Reading MainModule can throw
                    // for processes the caller cannot inspect, and the outer catch logs that as a
                    // warning.
                    string? runPath = runningProcesses[0].MainModule?.FileName;
                    if (!string.IsNullOrEmpty(runPath))
                    {
                        return runPath;
                    }
                }
            }
            catch (Exception ex)
            {
                LogMessage($"Warning: Error finding browser in registry: {ex.Message}");
            }

            return null;
        }

        /// <summary>
        /// Splits the parameters into a message type, a flat string dictionary and an optional
        /// browser target, then returns the code from SendMessageToExtension. Three shapes are
        /// accepted: 'type' or 'type?k=v&amp;k2=v2' with no comma, 'ping,target', and
        /// 'type,...{json}...[,target]'.
        /// </summary>
        private static int HandleWebExtension(string parameters)
        {
            try
            {
                // Parse parameters: messageType,data or messageType[,data] for ping
                string messageType;
                Dictionary<string, object> data;
                string? browserTarget = null;

                int firstComma = parameters.IndexOf(',');
                if (firstComma == -1)
                {
                    // No data provided (e.g., just "ping"), or a link's query: messageType?queryparams
                    int queryStart = parameters.IndexOf('?');
                    // Example: 'open?id=5&x=y' gives type 'open' and data {id:'5', x:'y'}; with no
                    // '?' the whole trimmed text is the type and the data stays empty. A comma
                    // anywhere, even inside the query, sends the input to the other branch
                    // instead.
                    messageType = (queryStart == -1 ? parameters : parameters.Substring(0, queryStart)).Trim();
                    data = ParseQueryString(queryStart == -1 ? "" : parameters.Substring(queryStart));
                }
                else
                {
                    messageType = parameters.Substring(0, firstComma).Trim();
                    string remainder = parameters.Substring(firstComma + 1);

                    // For ping, parameters after comma are browserTarget, not JSON data
                    if (messageType.Equals("ping", StringComparison.OrdinalIgnoreCase))
                    {
                        data = new Dictionary<string, object>();
                        if (!string.IsNullOrEmpty(remainder))
                        {
                            // For ping, the whole remainder after the comma is the target, e.g.
                            // 'ping,edge' targets 'edge'. A remainder of only spaces is non-empty,
                            // so it becomes an empty target, which SendMessageToPipe treats as no
                            // target and broadcasts.
                            browserTarget = remainder.Trim();
                        }
                    }
                    else
                    {
                        // For other message types, extract JSON and browser target
                        int jsonStart = remainder.IndexOf('{');
                        int jsonEnd = remainder.LastIndexOf('}');

                        // The span runs from the first '{' to the last '}', so nested objects stay
                        // inside it. With no braces, or with '}' before '{', the message goes out
                        // with empty data and any target text is ignored.
                        if (jsonStart != -1 && jsonEnd != -1 && jsonEnd > jsonStart)
                        {
                            // Extract potentially malformed JSON
                            string jsonData = remainder.Substring(jsonStart, jsonEnd - jsonStart + 1).Trim();
                            
                            try
                            {
                                // Validate as proper JSON first
                                string cleanJson = jsonData;
                                try
                                {
                                    // Valid JSON is kept unchanged; only text that fails to parse
                                    // is passed to SanitizeJsonFromProtocolHandler, and repaired
                                    // text that still fails is caught below.
                                    JsonDocument.Parse(jsonData);
                                    // If valid JSON, use as-is
                                }
                                catch
                                {
                                    // If invalid, assume it's malformed and sanitize
                                    cleanJson = SanitizeJsonFromProtocolHandler(jsonData);
                                }
                                
                                // Parse the cleaned JSON
                                using var jsonDoc = JsonDocument.Parse(cleanJson);
                                
                                // Convert to Dictionary<string, object>
                                data = new Dictionary<string, object>();
                                foreach (var prop in jsonDoc.RootElement.EnumerateObject())
                                {
                                    // Only top-level properties are kept. Each value is stored as
                                    // JsonElement.ToString text, so a string value loses its
                                    // quotes and a nested object or array reaches the extension as
                                    // its raw JSON text. A repeated key keeps its last value.
                                    data[prop.Name] = prop.Value.ToString();
                                }

                                // Check for browserTarget after JSON
                                if (jsonEnd < remainder.Length - 1)
                                {
                                    string afterJson = remainder.Substring(jsonEnd + 1).Trim();
                                    if (afterJson.StartsWith(","))
                                    {
                                        browserTarget = afterJson.Substring(1).Trim();
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                // Covers both a parse failure of repaired text and any later error
                                // in this block, returning 1 without contacting any pipe.
                                LogMessage($"ERROR: Invalid JSON data - {ex.Message} - Data: {jsonData}");
                                return 1;
                            }
                        }
                        else
                        {
                            // Braces missing or out of order: the message is still sent, with an
                            // empty data object.
                            data = new Dictionary<string, object>();
                        }
                    }
                }

                return SendMessageToExtension(messageType, data, browserTarget);
            }
            catch (Exception ex)
            {
                LogMessage($"ERROR: Failed to handle webextension: {ex.Message}");
                return 1;
            }
        }

        /// <summary>
        /// Builds the JSON envelope by string concatenation: the type, the current Unix time in
        /// milliseconds, data with every value written as a JSON string, the fixed source
        /// calmelinpop and, if present, browserTarget. For type ping with target edge it produces
        /// {"type":"ping","timestamp":…,"data":{},"source":"calmelinpop","browserTarget":"edge"}.
        /// Any exception from SendMessageToPipe becomes exit code 1.
        /// </summary>
        private static int SendMessageToExtension(string messageType, Dictionary<string, object> data, string? browserTarget = null)
        {
            try
            {
                // Log which browsers we're targeting
                string targetInfo = "Sending webextension message - Type: " + messageType;
                if (!string.IsNullOrEmpty(browserTarget))
                {
                    targetInfo += $", Browser Target: {browserTarget}";
                }
                LogMessage(targetInfo);
                
                // Escape quotes and backslashes in the type, keys and values
                static string Escape(string text) => text.Replace("\\", "\\\\").Replace("\"", "\\\"");

                // Create message in the format expected by CalmeLin Web Extension
                var messageBuilder = new StringBuilder();
                messageBuilder.Append("{");
                messageBuilder.Append($"\"type\":\"{Escape(messageType)}\",");
                messageBuilder.Append($"\"timestamp\":{DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()},");
                messageBuilder.Append("\"data\":{");
                
                var dataItems = new List<string>();
                foreach (var kvp in data)
                {
                    // A null value is written as the quoted text "null", not as a JSON null.
                    var value = kvp.Value?.ToString() ?? "null";
                    dataItems.Add($"\"{Escape(kvp.Key)}\":\"{Escape(value)}\"");
                }
                
                // An empty dictionary joins to an empty string, giving "data":{}.
                messageBuilder.Append(string.Join(",", dataItems));
                messageBuilder.Append("},");
                messageBuilder.Append("\"source\":\"calmelinpop\"");
                
                // Add browser target if specified
                if (!string.IsNullOrEmpty(browserTarget))
                {
                    messageBuilder.Append($",\"browserTarget\":\"{browserTarget}\"");
                }
                
                messageBuilder.Append("}");
                
                string message = messageBuilder.ToString();
                
                // Send via named pipe
                SendMessageToPipe(message, browserTarget);
                
                // Reached only when SendMessageToPipe returns without throwing, which requires at
                // least one pipe to have replied OK.
                LogMessage($"Message sent successfully to CalmeLin Extension");
                return 0;
            }
            catch (Exception ex)
            {
                LogMessage($"ERROR: Failed to send message to extension: {ex.Message}");
                return 1;
            }
        }

        /// <summary>
        /// Encodes the message once as UTF-8 and either targets one pipe family or broadcasts to
        /// both. The target is compared case-insensitively, so 'Chrome' selects the chrome pipes,
        /// and the edge family uses the msedge pipe name. Any other non-empty target throws
        /// ArgumentException before anything is sent.
        /// </summary>
        private static void SendMessageToPipe(string message, string? browserTarget)
        {
            byte[] messageBytes = Encoding.UTF8.GetBytes(message);
            
            if (!string.IsNullOrEmpty(browserTarget))
            {
                string targetLower = browserTarget.ToLowerInvariant();
                
                // Send to specific browser only
                if (targetLower == "chrome")
                {
                    // With an explicit target, each failed attempt is logged, and overall failure
                    // throws so the caller returns 1.
                    if (!TrySendToAllPipes("CalmeLinExtensionPipe_chrome", messageBytes, logErrors: true))
                        throw new IOException("No Chrome extension is available to receive the message");
                }
                else if (targetLower == "edge")
                {
                    if (!TrySendToAllPipes("CalmeLinExtensionPipe_msedge", messageBytes, logErrors: true))
                        throw new IOException("No Edge extension is available to receive the message");
                }
                else
                {
                    LogMessage($"ERROR: Invalid browser target '{browserTarget}'. Supported values: chrome, edge");
                    throw new ArgumentException($"Invalid browser target: {browserTarget}");
                }
            }
            else
            {
                // Send to any available pipe (broadcast) - try both browsers in parallel
                var chromeTask = Task.Run(() => TrySendToAllPipes("CalmeLinExtensionPipe_chrome", messageBytes, logErrors: false));
                // Both families are tried on thread-pool tasks with error logging off, so a
                // browser with no listening pipe stays silent. If either task throws, WaitAll
                // raises an AggregateException, which SendMessageToExtension turns into exit code
                // 1.
                var edgeTask = Task.Run(() => TrySendToAllPipes("CalmeLinExtensionPipe_msedge", messageBytes, logErrors: false));
                
                // Wait for both to complete
                Task.WaitAll(chromeTask, edgeTask);
                
                bool chromeSuccess = chromeTask.Result;
                bool edgeSuccess = edgeTask.Result;
                
                if (!chromeSuccess && !edgeSuccess)
                {
                    LogMessage("ERROR: Failed to send message to any browser (Chrome and Edge)");
                    throw new IOException("No browser extensions are available to receive the message");
                }
                else if (chromeSuccess)
                {
                    // The else-if only adds the chrome line; the edge check below stands on its
                    // own, so a delivery to both logs two lines.
                    LogMessage("Message sent to Chrome");
                }
                
                if (edgeSuccess)
                {
                    LogMessage("Message sent to Edge");
                }
            }
        }

        /// <summary>
        /// Tries the bare pipe name first, then base_PID names for every running FenvaTec_x64 or
        /// FenvaTec_x86 process, newest first. Each per-process connect runs on its own task with a
        /// 250 ms timeout, the first connected stream receives the message, and its single read
        /// must equal OK. Returns false when nothing connects or the reply differs. logErrors only
        /// controls logging, and failures of the first attempt are never logged as errors.
        /// </summary>
        private static bool TrySendToAllPipes(string pipeBaseName, byte[] messageBytes, bool logErrors = true)
        {
            // First try the pipe name without PID
            if (TrySendToPipe(pipeBaseName, messageBytes, logErrors: false))
            {
                return true;
            }

            // If that fails, try to connect to multiple instances in parallel
            try
            {
                // Shared by all connection tasks. The first task to connect cancels it: tasks that
                // have not started yet end Canceled or return early, while tasks already inside
                // Connect are not interrupted and may still connect.
                var cts = new CancellationTokenSource();
                
                // Find all native messaging host processes
                var nativeHostProcesses = Process.GetProcessesByName("FenvaTec_x64")
                    .Concat(Process.GetProcessesByName("FenvaTec_x86"))
                    .ToArray();
                
                // Without a matching process there is no per-process pipe name to try.
                if (nativeHostProcesses.Length == 0)
                {
                    if (logErrors)
                    {
                        LogMessage($"ERROR: No native host processes found");
                    }
                    return false;
                }
                
                // Sort processes to try newest first (by start time descending)
                var sortedProcesses = nativeHostProcesses
                    .OrderByDescending(p => p.StartTime)
                    .ToList();
                
                // Try connecting to pipes in parallel
                var tasks = new List<Task<(bool success, string pipeName, NamedPipeClientStream? stream)>>();
                
                // The order comes from StartTime, and reading it can throw for processes the user
                // cannot query. That exception lands in the general catch below and is logged only
                // when logErrors is set.
                foreach (var proc in sortedProcesses)
                {
                    // Example: base CalmeLinExtensionPipe_chrome and a process with Id 4120 give
                    // CalmeLinExtensionPipe_chrome_4120. The variable is declared inside the loop,
                    // so each task captures its own name.
                    string pipeNameWithPid = $"{pipeBaseName}_{proc.Id}";
                    
                    tasks.Add(Task.Run(() =>
                    {
                        NamedPipeClientStream? stream = null;
                        try
                        {
                            // Tasks that start after another one has connected skip the connect
                            // entirely.
                            if (cts.Token.IsCancellationRequested)
                            {
                                return (false, pipeNameWithPid, null);
                            }
                            
                            LogMessage($"Connecting to {pipeNameWithPid}...");
                            stream = new NamedPipeClientStream(".", pipeNameWithPid, PipeDirection.InOut);
                            // Without a listening server, Connect throws TimeoutException after
                            // 250 ms; the catch below disposes the unused stream and reports
                            // failure.
                            stream.Connect(250); // 250ms timeout per pipe
                            
                            // Signal other tasks to stop
                            cts.Cancel();
                            
                            // Several tasks can connect before any of them sees the cancellation,
                            // so more than one may return an open stream; the continuations below
                            // close the extra ones.
                            return (true, pipeNameWithPid, stream);
                        }
                        catch
                        {
                            stream?.Dispose();
                            return (false, pipeNameWithPid, null);
                        }
                    }, cts.Token));
                }
                
                // Wait for first successful connection; a pass after the last task has finished looks at it too
                for (bool pending = true; pending; )
                {
                    // Once any task has completed, WaitAny returns at once, so later passes
                    // re-check the list without waiting until a success shows up or every task is
                    // done.
                    pending = tasks.Any(t => !t.IsCompleted);
                    Task.WaitAny(tasks.ToArray());
                    
                    // The status test excludes canceled and faulted tasks, so reading Result does
                    // not throw for them.
                    var successfulTask = tasks.FirstOrDefault(t => 
                        t.IsCompleted && t.Status == TaskStatus.RanToCompletion && t.Result.success);
                    
                    if (successfulTask != null)
                    {
                        // Cancel other tasks
                        cts.Cancel();
                        
                        var (success, pipeName, stream) = successfulTask.Result;
                        
                        // Dispose the other streams, also those of connections that finish after this one
                        foreach (var task in tasks.Where(t => t != successfulTask))
                        {
                            // A losing task may still be inside Connect and finish later with an
                            // open stream, which its continuation then closes. Canceled tasks
                            // never run it, and failed ones carry a null stream.
                            task.ContinueWith(t => t.Result.stream?.Dispose(), TaskContinuationOptions.OnlyOnRanToCompletion);
                        }
                        
                        if (stream != null)
                        {
                            try
                            {
                                LogMessage($"{pipeName} connected - sending message...");
                                
                                stream.Write(messageBytes, 0, messageBytes.Length);
                                stream.Flush();
                                
                                LogMessage($"Message sent to {pipeName}, waiting for response...");
                                
                                // Success requires the first read to return exactly the two bytes
                                // OK. A zero-byte read, e.g. when the server closes the pipe,
                                // gives an empty string and false.
                                byte[] responseBuffer = new byte[128];
                                int bytesRead = stream.Read(responseBuffer, 0, responseBuffer.Length);
                                string response = Encoding.UTF8.GetString(responseBuffer, 0, bytesRead);
                                
                                LogMessage($"Received response from {pipeName}: {response}");
                                
                                // Any reply, OK or not, ends the search; other per-process pipes
                                // are not tried after a non-OK answer.
                                return response == "OK";
                            }
                            finally
                            {
                                stream.Dispose();
                            }
                        }
                    }
                }
                
                // Clean up any remaining tasks
                try
                {
                    // Reached only when no task succeeded, by which point all tasks have
                    // completed, so this returns at once. The empty catch absorbs the
                    // AggregateException WaitAll raises when some tasks ended Canceled.
                    Task.WaitAll(tasks.ToArray(), 100);
                }
                catch { /* Ignore cleanup errors */ }
            }
            catch (OperationCanceledException)
            {
                if (logErrors)
                {
                    LogMessage($"WARNING: Task cancellation occurred but no successful connection was established");
                }
            }
            catch (AggregateException ex) when (ex.InnerExceptions.All(e => e is OperationCanceledException || e is TaskCanceledException))
            {
                // Ignore cancellation exceptions as we're handling them internally
                if (logErrors)
                {
                    LogMessage($"WARNING: Task cancellation occurred but no successful connection was established");
                }
            }
            catch (Exception ex)
            {
                // Also covers errors while writing to or reading from the chosen stream, e.g. a
                // pipe broken during Write, since that code runs inside this try.
                if (logErrors)
                {
                    LogMessage($"WARNING: Error enumerating native host processes: {ex.Message}");
                }
            }

            // Every failure path above ends here with false; only logErrors decides whether this
            // line is logged.
            if (logErrors)
            {
                LogMessage($"ERROR: No pipes found matching {pipeBaseName}");
            }
            return false;
        }

        /// <summary>
        /// Connects, writes the whole message, flushes and reads once, up to 128 bytes, returning
        /// true only for the exact reply OK. Timeout and IO errors return false, and other
        /// exception types propagate to the caller. The connecting and received lines are logged
        /// whatever logErrors says.
        /// </summary>
        private static bool TrySendToPipe(string pipeName, byte[] messageBytes, bool logErrors = true)
        {
            try
            {
                LogMessage($"Connecting to {pipeName}...");
                using (var pipeClient = new NamedPipeClientStream(
                    ".",
                    pipeName,
                    PipeDirection.InOut))
                {
                    // Waits at most 250 ms for a listening server; otherwise a TimeoutException is
                    // thrown and handled below.
                    pipeClient.Connect(250);  // 250ms timeout
                    
                    // Write message
                    pipeClient.Write(messageBytes, 0, messageBytes.Length);
                    pipeClient.Flush();
                    
                    LogMessage($"Message sent to {pipeName}, waiting for response...");
                    
                    // Read response
                    byte[] buffer = new byte[128];
                    int bytesRead = pipeClient.Read(buffer, 0, buffer.Length);
                    string response = Encoding.UTF8.GetString(buffer, 0, bytesRead);
                    
                    LogMessage($"Received response from {pipeName}: {response}");
                    
                    if (response == "OK")
                    {
                        LogMessage($"Message successfully delivered via {pipeName}");
                        return true;
                    }
                    else if (logErrors)
                    {
                        LogMessage($"WARNING: {pipeName} failed to deliver message (response: {response})");
                    }
                    
                    return false;
                }
            }
            catch (TimeoutException ex)
            {
                if (logErrors)
                {
                    LogMessage($"ERROR: Timeout connecting to {pipeName}: {ex.Message}");
                }
                return false;
            }
            catch (IOException ex)
            {
                if (logErrors)
                {
                    LogMessage($"ERROR: Named pipe I/O error on {pipeName}: {ex.Message}");
                }
                return false;
            }
        }

        /// <summary>
        /// Splits on '&amp;', then on '=', keeping only pairs with exactly one '=' and decoding
        /// both sides: 'a=1&amp;b&amp;c=x=y' yields only a, since b has no '=' and c has two. A
        /// repeated key keeps its last value, and null or empty input gives an empty dictionary.
        /// </summary>
        private static Dictionary<string, object> ParseQueryString(string queryString)
        {
            var result = new Dictionary<string, object>();
            
            if (string.IsNullOrEmpty(queryString))
                return result;

            // Remove leading ? if present
            if (queryString.StartsWith("?"))
                queryString = queryString.Substring(1);

            // Split by & and parse key=value pairs
            string[] pairs = queryString.Split('&');
            foreach (string pair in pairs)
            {
                string[] keyValue = pair.Split('=');
                if (keyValue.Length == 2)
                {
                    string key = Uri.UnescapeDataString(keyValue[0]);
                    string value = Uri.UnescapeDataString(keyValue[1]);
                    result[key] = value;
                }
            }

            return result;
        }

        /// <summary>
        /// Splits on every comma and fills missing fields with defaults, so it never rejects input:
        /// '12345' alone gives type '0', showRasQueue 'T' and the default extra info. Fields past
        /// the fourth are dropped, so extra info cannot contain a comma, and empty input still
        /// gives one empty identifier because Split returns a single element.
        /// </summary>
        private static TelephonyParameters ParseEpisysParameters(string allParams)
        {
            var paramParts = allParams.Split(',');
            string identifier = paramParts.Length > 0 ? paramParts[0] : "";
            string identifierType = paramParts.Length > 1 ? paramParts[1] : "0";
            string showRasQueue = paramParts.Length > 2 ? paramParts[2] : "T";
            string extraInfo = paramParts.Length > 3 ? paramParts[3] : "ChangeWorkAreaTo:TellerTransactions";

            // Remove any prefix up to the first colon from identifier
            if (identifier.Contains(':'))
            {
                int colonIndex = identifier.IndexOf(':');
                // Example: 'x:12345' becomes '12345'; only text up to the first colon is removed,
                // so 'a:b:c' becomes 'b:c'.
                identifier = identifier.Substring(colonIndex + 1);
            }

            return new TelephonyParameters(identifier, identifierType, showRasQueue, extraInfo);
        }

        /// <summary>
        /// Resolves both ProgIDs and creates both objects, then calls AddCallToQueue with the
        /// identifier, identifier type and extra info (showRasQueue is not passed). It then calls
        /// ShowWindow if requested, and GetSize followed by HideWindow when the size is 0. Only
        /// COMException and TargetInvocationException are caught here; other exceptions reach
        /// Main's catch. The finally block releases whichever objects were created, on every path
        /// including the early returns.
        /// </summary>
        [RequiresUnreferencedCode("COM interop requires unreferenced code")]
        [SupportedOSPlatform("windows")]
        private static int ExecuteEpisysTelephonyOperations(TelephonyParameters parameters)
        {
            object? telephonyInstance = null;
            object? controlInstance = null;

            try
            {
                // Get COM types
                var telephonyType = Type.GetTypeFromProgID("Ras.Telephony");
                if (telephonyType == null)
                {
                    LogMessage("ERROR: Ras.Telephony is not in the registry");
                    return 1;
                }

                var controlType = Type.GetTypeFromProgID("Ras.TelephonyQueueControl");
                if (controlType == null)
                {
                    LogMessage("ERROR: Ras.TelephonyQueueControl is not in the registry");
                    return 1;
                }

                // Create COM instances
                telephonyInstance = Activator.CreateInstance(telephonyType);
                if (telephonyInstance == null)
                {
                    LogMessage("ERROR: Unable to create Ras.Telephony");
                    return 1;
                }

                controlInstance = Activator.CreateInstance(controlType);
                if (controlInstance == null)
                {
                    LogMessage("ERROR: Unable to create Ras.TelephonyQueueControl");
                    return 1;
                }

                // Call AddCallToQueue
                object[] addCallArgs = { parameters.Identifier, parameters.IdentifierType, parameters.ExtraInfo };
                var bindingFlags = BindingFlags.InvokeMethod;
                // InvokeMember with InvokeMethod makes a late-bound call on the COM object; all
                // three arguments are passed as strings.
                telephonyType.InvokeMember("AddCallToQueue", bindingFlags, null, telephonyInstance, addCallArgs);

                // Show window if requested
                if (string.Equals(parameters.ShowRasQueue, "T", StringComparison.OrdinalIgnoreCase))
                {
                    LogMessage("Call ShowWindow");
                    controlType.InvokeMember("ShowWindow", bindingFlags, null, controlInstance, null);
                }

                // Check size and hide if empty
                var sizeResult = controlType.InvokeMember("GetSize", bindingFlags, null, controlInstance, null);
                // A null result skips hiding. Because this runs after ShowWindow, an empty queue
                // with showRasQueue T shows the window and then hides it again.
                if (sizeResult != null && Convert.ToInt32(sizeResult) == 0)
                {
                    LogMessage("HideWindow");
                    controlType.InvokeMember("HideWindow", bindingFlags, null, controlInstance, null);
                }

                return 0;
            }
            catch (COMException ex)
            {
                LogMessage($"ERROR: COM operation failed: {ex.Message}");
                return 1;
            }
            catch (TargetInvocationException ex)
            {
                // Late-bound calls wrap the COM error in TargetInvocationException, so the inner
                // message is logged when one exists.
                string errorMsg = ex.InnerException?.Message ?? ex.Message;
                LogMessage($"ERROR: Method invocation failed: {errorMsg}");
                return 1;
            }
            finally
            {
                // Clean up COM objects
                if (telephonyInstance != null && Marshal.IsComObject(telephonyInstance))
                {
                    // Releases the runtime wrapper's reference now instead of waiting for
                    // finalization, for each object that was actually created.
                    Marshal.ReleaseComObject(telephonyInstance);
                }
                if (controlInstance != null && Marshal.IsComObject(controlInstance))
                {
                    Marshal.ReleaseComObject(controlInstance);
                }
            }
        }

        /// <summary>
        /// Checks COM activation and late-bound calling with Scripting.FileSystemObject and logs
        /// each stage. It returns 1 at the first failing stage and 0 otherwise. A null method
        /// result is not treated as an error; it only skips the folder line.
        /// </summary>
        private static int HandleComTest()
        {
            LogMessage("=== COM Interop Test ===");
            LogMessage("Testing COM support using Scripting.FileSystemObject...");
            LogMessage("");

            try
            {
                // Try to get the COM type for Scripting.FileSystemObject
                Type? scriptingType = Type.GetTypeFromProgID("Scripting.FileSystemObject");
                
                if (scriptingType == null)
                {
                    LogMessage("ERROR: Failed to get COM type for Scripting.FileSystemObject");
                    return 1;
                }

                LogMessage("✓ Successfully obtained COM type");

                // Try to create an instance of the COM object
                object? scriptingInstance = Activator.CreateInstance(scriptingType);
                
                if (scriptingInstance == null)
                {
                    LogMessage("ERROR: Failed to create COM object instance");
                    return 1;
                }

                LogMessage("✓ Successfully created COM object");

                // Try to call a method on the COM object (GetSpecialFolder is a simple method)
                object? result = scriptingInstance.GetType().InvokeMember(
                    "GetSpecialFolder",
                    BindingFlags.InvokeMethod,
                    null,
                    scriptingInstance,
                    new object[] { 0 }); // 0 = Windows folder

                if (result != null)
                {
                    LogMessage("✓ Successfully invoked COM method");
                    LogMessage($"  Windows folder: {result}");
                }

                // Clean up
                if (Marshal.IsComObject(scriptingInstance))
                {
                    Marshal.ReleaseComObject(scriptingInstance);
                }

                LogMessage("");
                LogMessage("SUCCESS: COM interop is working correctly!");
                LogMessage("The application can create and use COM objects.");

                return 0;
            }
            catch (Exception ex)
            {
                // Any exception during type lookup, creation or invocation ends here with exit
                // code 1.
                LogMessage($"ERROR: {ex.Message}");
                LogMessage("");
                LogMessage("FAILED: COM interop is NOT working.");
                LogMessage("This may indicate that COM has been disabled in the build.");
                return 1;
            }
        }

        /// <summary>
        /// Rebuilds JSON from text that lost its quotes. It walks the characters with one flag,
        /// inKeyPosition, which is set after '{' and ',' and cleared after a key's colon. Keys are
        /// read up to ':' with spaces dropped, and values up to the next ',' or '}', trimmed,
        /// stripped of outer quotes and requoted, so every value becomes a JSON string. Example:
        /// '{id:5, name:Al}' becomes '{"id":"5","name":"Al"}'. A value containing a comma or brace
        /// is cut there.
        /// </summary>
        private static string SanitizeJsonFromProtocolHandler(string malformedJson)
        {
            if (string.IsNullOrWhiteSpace(malformedJson))
                return malformedJson;

            // Reconstructs JSON whose quotes were stripped on the way in
            // JSON: {"key":"value","key2":"value2"}
            // Stripped: {key:value,key2:value2}
            
            var result = new System.Text.StringBuilder();
            
            int i = 0;
            bool inKeyPosition = true;
            
            while (i < malformedJson.Length)
            {
                char c = malformedJson[i];
                
                // Only a plain space is skipped here; tabs and line breaks fall through to the key
                // or value reader.
                if (c == ' ')
                {
                    // Skip whitespace
                    i++;
                }
                else if (c == '{')
                {
                    // Braces and commas are checked before the value branch, so {a:{b:c}} keeps
                    // its nesting and becomes {"a":{"b":"c"}}.
                    result.Append(c);
                    inKeyPosition = true; // Next thing could be a key
                    i++;
                }
                else if (c == '}')
                {
                    result.Append(c);
                    // The flag stays false after a closing brace, so any non-structural text that
                    // follows is read as a value.
                    inKeyPosition = false;
                    i++;
                }
                else if (c == ',')
                {
                    result.Append(c);
                    inKeyPosition = true; // Next thing could be a key
                    i++;
                }
                else if (inKeyPosition && c == '\"')
                {
                    // This is an already quoted key
                    result.Append(c);
                    i++;
                    while (i < malformedJson.Length)
                    {
                        c = malformedJson[i];
                        result.Append(c);
                        // A quote preceded by a backslash does not end the key; everything up to
                        // the real closing quote is copied unchanged.
                        if (c == '\"' && malformedJson[i-1] != '\\')
                        {
                            i++;
                            break;
                        }
                        i++;
                    }
                    inKeyPosition = false;

                    // Add the colon
                    if (i < malformedJson.Length && malformedJson[i] == ':')
                    {
                        // If something other than a colon follows, e.g. a space, the flag is
                        // already false, so the colon and what follows it are later read as part
                        // of a value.
                        result.Append(':');
                        i++;
                    }
                }
                else if (inKeyPosition)
                {
                    // This is an unquoted key
                    System.Text.StringBuilder key = new System.Text.StringBuilder();
                    // An unquoted key with no colon after it consumes the rest of the input,
                    // closing brace included, and the flag stays true.
                    while (i < malformedJson.Length && malformedJson[i] != ':')
                    {
                        if (malformedJson[i] != ' ')
                        {
                            key.Append(malformedJson[i]);
                        }
                        i++;
                    }
                    result.Append('"').Append(key.ToString()).Append('"');
                    
                    // Add the colon
                    if (i < malformedJson.Length && malformedJson[i] == ':')
                    {
                        result.Append(':');
                        i++;
                        inKeyPosition = false; // Next is a value
                    }
                }
                else
                {
                    // This is a value position, read the value
                    System.Text.StringBuilder value = new System.Text.StringBuilder();
                    while (i < malformedJson.Length)
                    {
                        c = malformedJson[i];
                        if (c == ',' || c == '}')
                            break;
                        value.Append(c);
                        i++;
                    }
                    
                    string valueStr = value.ToString().Trim();
                    // Remove any existing surrounding quotes
                    valueStr = valueStr.Trim('"');
                    result.Append('"').Append(valueStr).Append('"');
                }
            }
            
            return result.ToString();
        }

        /// <summary>
        /// Each call appends one line of the form [yyyy-MM-dd HH:mm:ss.fff] message in local time,
        /// opening and closing the file every time. The lock makes concurrent callers write whole
        /// lines in turn. Any failure, such as a locked file, is swallowed, so logging cannot
        /// change an exit code.
        /// </summary>
        private static void LogMessage(string message)
        {
            try
            {
                lock (_logLock)
                {
                    string timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");
                    string logEntry = $"[{timestamp}] {message}{Environment.NewLine}";
                    File.AppendAllText(_logFile, logEntry);
                }
            }
            catch
            {
                // Silently ignore logging errors to prevent application crashes
            }
        }
    }
}
