namespace CalmeLinPop;

/// <summary>
/// Represents the parameters required to make a telephony call.
/// </summary>
/// <param Name="Identifier">The value of the number to call.</param>
/// <param Name="IdentifierType">The type of value to call.</param>
/// <param Name="ShowRasQueue">Whether to show the queue.</param>
/// <param Name="ExtraInfo">Additional information for the call.</param>
public record TelephonyParameters(string Identifier, string IdentifierType, string ShowRasQueue, string ExtraInfo);
