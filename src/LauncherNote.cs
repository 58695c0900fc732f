/*
 * Holds one release note as version, title, date and body text.
 */
namespace ElveNo;

internal sealed record LauncherNote(string Version, string Title, string Date, string Body);
