namespace DriveSpacer.Services;

/// <summary>
/// End-user-facing summary of a security finding.
/// </summary>
public sealed record ThreatExplanation(
	string Summary,
	string WhatItIs,
	IReadOnlyList<string> WhereFrom,
	string WhatToDo,
	string LookupUrl);
