/*
 * Enums for scan results: node kinds, scan modes and check severities.
 */
namespace DriveSpacer.Models;

public enum NodeKind { Directory, File, SmallFiles }
public enum ScanKind { Quick, Full, Custom }

public enum CheckStatus { Critical, Warning, Info, Good, Unknown }
