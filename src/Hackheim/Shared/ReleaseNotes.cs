/*
 * Holds per-version release notes, grouping change lines into added, fixed and removed, where each
 * line carries both Russian and English text.
 */
namespace Hackheim.Shared;

internal sealed class ChangeLine
{
    internal readonly string Ru;
    internal readonly string En;

    internal ChangeLine(string ru, string en)
    {
        Ru = ru;
        En = en;
    }

    /// <summary>
    /// Passing false returns the English text.
    /// </summary>
    internal string Text(bool russian) => russian ? Ru : En;
}

internal sealed class ReleaseNote
{
    internal readonly string Version;
    internal readonly ChangeLine[] Added;
    internal readonly ChangeLine[] Fixed;
    internal readonly ChangeLine[] Removed;

    /// <summary>
    /// The arrays are stored by reference, so later edits to them show through this note.
    /// </summary>
    internal ReleaseNote(string version, ChangeLine[] added, ChangeLine[] fixedItems, ChangeLine[] removed)
    {
        Version = version;
        Added = added;
        Fixed = fixedItems;
        Removed = removed;
    }
}
