/*
 * Publishes a taskbar jump list through the shell's COM destination list. Publish begins a list
 * for the app id, gathers the arguments of shortcuts the user removed, then builds one link
 * collection per category, skipping tasks with those arguments and adding the uncategorized group
 * as user tasks before named categories. The list is committed only after all groups have been
 * tried; an exception before that aborts it. COM objects are released in finally blocks, and each
 * task's outcome is reported in a JumpListPublication.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows.Shell;
using Lorrolix.WindowsIntegration;

namespace Lorrolix.Shell;

/// <summary>
/// Tasks added, tasks skipped as user-removed, tasks whose link or group failed, the removed
/// argument strings, the slot count BeginList reported, and error texts carrying HRESULTs.
/// </summary>
internal sealed record JumpListPublication(
    JumpTask[] Accepted,
    JumpTask[] Removed,
    JumpTask[] Rejected,
    string[] RemovedArguments,
    uint VisibleSlots,
    string[] Errors);

internal static class NativeJumpListPublisher
{
    private static readonly Guid DestinationListClass = new("77F10CF0-3DB5-4966-B520-B7C54FD35ED6");
    private static readonly Guid CollectionClass = new("2D3468C1-36A7-43B6-AC24-D3F02FD9607A");
    private static readonly Guid ShellLinkInterface = new("000214F9-0000-0000-C000-000000000046");

    internal static JumpListPublication Publish(string appId, string executable, IReadOnlyList<JumpTask> tasks)
    {
        var list = (IDestinationList)Activator.CreateInstance(Type.GetTypeFromCLSID(DestinationListClass, true))!;
        IObjectArray? removed = null;
        var accepted = new List<JumpTask>();
        var removedTasks = new List<JumpTask>();
        var rejected = new List<JumpTask>();
        var errors = new List<string>();
        var removedArguments = new HashSet<string>(StringComparer.Ordinal);
        var begun = false;
        var committed = false;
        try
        {
            list.SetAppID(appId);
            // The removed items are requested as IObjectArray, whose GUID comes from its ComImport
            // attribute.
            var removedCriteria = typeof(IObjectArray).GUID;
            list.BeginList(out var visibleSlots, ref removedCriteria, out removed);
            // Set only once BeginList succeeds, so the finally block aborts a list only if one was
            // begun.
            begun = true;
            removed.GetCount(out var removedCount);
            for (uint i = 0; i < removedCount; i++)
            {
                object? previous = null;
                // An item that cannot be read as a shell link is skipped instead of failing the
                // whole publish.
                try
                {
                    // A fresh copy each pass, since GetAt takes the GUID by ref.
                    var shellLinkCriteria = ShellLinkInterface;
                    removed.GetAt(i, ref shellLinkCriteria, out previous);
                    // Only shortcuts that ShortcutIdentity matches to this executable contribute
                    // arguments; later matching compares argument strings ordinally.
                    if (ShortcutIdentity.TryReadTaskArguments(previous, executable, out var arguments))
                    {
                        removedArguments.Add(arguments);
                    }
                }
                catch (COMException)
                {
                }
                finally
                {
                    Release(previous);
                }
            }
            // A null category joins the empty key; the stable OrderBy puts that group first and
            // keeps named categories in first-seen order.
            foreach (var group in tasks.GroupBy(static task => task.CustomCategory ?? string.Empty).OrderBy(static group => group.Key.Length == 0 ? 0 : 1))
            {
                var links = (IObjectCollection)Activator.CreateInstance(Type.GetTypeFromCLSID(CollectionClass, true))!;
                var nativeLinks = new List<object>();
                var present = new List<JumpTask>();
                try
                {
                    foreach (var task in group)
                    {
                        // Keeps tasks the user removed from being published again; they are
                        // reported separately.
                        if (removedArguments.Contains(task.Arguments))
                        {
                            removedTasks.Add(task);
                            continue;
                        }
                        try
                        {
                            var link = ShortcutIdentity.CreateTaskLink(task.ApplicationPath, task.Arguments, task.Title, task.Description, task.WorkingDirectory, appId);
                            nativeLinks.Add(link);
                            links.AddObject(link);
                            present.Add(task);
                        }
                        catch (COMException exception)
                        {
                            // A failed link leaves its task out, while the rest of the group still
                            // goes ahead.
                            rejected.Add(task);
                            errors.Add($"Link creation: 0x{exception.HResult:X8}");
                        }
                    }
                    // A category whose tasks were all removed or rejected is not appended; the
                    // finally block still releases its objects.
                    if (present.Count == 0)
                    {
                        continue;
                    }
                    var array = (IObjectArray)links;
                    // These methods preserve the HRESULT, so failure arrives as a negative int
                    // rather than an exception, and every present task in the group is marked
                    // rejected.
                    var result = group.Key.Length == 0 ? list.AddUserTasks(array) : list.AppendCategory(group.Key, array);
                    if (result >= 0)
                    {
                        accepted.AddRange(present);
                    }
                    else
                    {
                        rejected.AddRange(present);
                        errors.Add($"{(group.Key.Length == 0 ? "Tasks" : group.Key)}: 0x{result:X8}");
                    }
                }
                finally
                {
                    Release(links);
                    foreach (var link in nativeLinks)
                    {
                        Release(link);
                    }
                }
            }
            // CommitList throws on failure, leaving committed false so the finally block aborts
            // the list.
            list.CommitList();
            committed = true;
            return new(accepted.ToArray(), removedTasks.ToArray(), rejected.ToArray(), removedArguments.ToArray(), visibleSlots, errors.ToArray());
        }
        finally
        {
            if (begun && !committed)
            {
                try { list.AbortList(); } catch (COMException) { }
            }
            Release(removed);
            Release(list);
        }
    }

    /// <summary>
    /// Drops every runtime reference at once, so a value must not be used after it is passed here;
    /// null and non-COM objects are ignored.
    /// </summary>
    private static void Release(object? value)
    {
        if (value is not null && Marshal.IsComObject(value))
        {
            Marshal.FinalReleaseComObject(value);
        }
    }

    /// <summary>
    /// Calls bind by vtable slot, so these methods must keep the native declaration order; those
    /// without PreserveSig throw on a failing HRESULT.
    /// </summary>
    [ComImport]
    [Guid("6332DEBF-87B5-4670-90C0-5E57B408A49E")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IDestinationList
    {
        void SetAppID([MarshalAs(UnmanagedType.LPWStr)] string appId);

        void BeginList(out uint minimumSlots, ref Guid interfaceId, [MarshalAs(UnmanagedType.Interface)] out IObjectArray removed);

        [PreserveSig]
        int AppendCategory([MarshalAs(UnmanagedType.LPWStr)] string name, IObjectArray items);

        [PreserveSig]
        int AppendKnownCategory(uint category);

        [PreserveSig]
        int AddUserTasks(IObjectArray items);

        void CommitList();

        void GetRemovedDestinations(ref Guid interfaceId, [MarshalAs(UnmanagedType.Interface)] out IObjectArray removed);

        void DeleteList([MarshalAs(UnmanagedType.LPWStr)] string appId);

        void AbortList();
    }

    [ComImport]
    [Guid("92CA9DCD-5622-4BBA-A805-5E9F541BD8C9")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IObjectArray
    {
        void GetCount(out uint count);

        void GetAt(uint index, ref Guid interfaceId, [MarshalAs(UnmanagedType.Interface)] out object value);
    }

    [ComImport]
    [Guid("5632B1A4-E38A-400A-928A-D4CD63230295")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IObjectCollection
    {
        void GetCount(out uint count);

        void GetAt(uint index, ref Guid interfaceId, [MarshalAs(UnmanagedType.Interface)] out object value);

        void AddObject([MarshalAs(UnmanagedType.IUnknown)] object value);

        void AddFromArray(IObjectArray source);

        void RemoveObjectAt(uint index);

        void Clear();
    }
}
