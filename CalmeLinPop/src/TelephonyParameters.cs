namespace CalmeLinPop;

/// <summary>
/// Represents the parameters required to make a telephony call.
/// </summary>
/// <param name="Identifier">The value of the number to call.</param>
/// <param name="IdentifierType">The type of value to call.</param>
/// <param name="ShowRasQueue">Whether to show the queue.</param>
/// <param name="ExtraInfo">Additional information for the call.</param>
public record TelephonyParameters(string Identifier, string IdentifierType, string ShowRasQueue, string ExtraInfo);
