using Microsoft.Win32;

namespace CalmeLinPop;

/// <summary>
/// Represents the parameters required to launch a browser process.
/// </summary>
/// <param name="BrowserType">The type of browser to launch.</param>
/// <param name="Url">The Uri to visit in the browser window.</param>
public record BrowserParameters(string BrowserType, string Url);
