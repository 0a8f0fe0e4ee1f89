/*
 * Backs a toolbar order editor by keeping an ordered list of tool keys and a set of hidden keys.
 * It mirrors them into a ListBox and a group of visibility check boxes. Reordering happens through
 * up/down buttons, drag and drop, or a preset. Each change edits `order` first and then calls
 * Rebind, because the ListBox only refreshes when its ItemsSource is reset.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Lorrolix.Shell;

public partial class MainWindow
{
    private sealed partial class ToolbarOrderEditor
    {
        public ListBox list;
        public List<string> order;
        public StudyToolWindow view;
        /// <summary>
        /// Keys of the tools to hide. ApplyPreset replaces this set with a new instance.
        /// </summary>
        public HashSet<string> hidden;
        /// <summary>
        /// Maps each tool key to its visibility check box, which presets tick or untick.
        /// </summary>
        public Dictionary<string, CheckBox> visibility;
        public MainWindow owner;

        /// <summary>Push the model back into the ListBox; assigning the same
        /// collection instance again would not refresh it.</summary>
        internal void Rebind()
        {
            list.ItemsSource = null;
            list.ItemsSource = order;
        }

        /// <summary>Move the selected entry one row up or down.</summary>
        internal void Move(int direction)
        {
            // With no string row selected, the view only shows a status message.
            if (list.SelectedItem is not string key)
            {
                view.Status.Text = "Select a tool first.";
                return;
            }
            int from = order.IndexOf(key);
            // Clamping stops moves at the ends. For example, the top row moved by -1 gives from =
            // to = 0, and nothing changes.
            int to = Math.Clamp(from + direction, 0, order.Count - 1);
            if (from != to)
            {
                order.RemoveAt(from);
                order.Insert(to, key);
                Rebind();
                // Removing then reinserting an item clears the selection.
                list.SelectedItem = key;
                // Focus returns to the list so that keyboard use continues from the moved row.
                list.Focus();
            }
        }

        /// <summary>
        /// This wrapper and MoveDown complete synchronously and return an already finished task.
        /// </summary>
        internal Task MoveUp()
        {
            Move(-1);
            return Task.CompletedTask;
        }

        internal Task MoveDown()
        {
            Move(1);
            return Task.CompletedTask;
        }

        internal void StartDrag(object sender, System.Windows.Input.MouseEventArgs e)
        {
            // A drag starts only while the left button is held on a selected string row. The key
            // travels under the custom format that Drop reads back.
            if (e.LeftButton != System.Windows.Input.MouseButtonState.Pressed ||
                list.SelectedItem is not string key)
            {
                return;
            }
            System.Windows.DragDrop.DoDragDrop(list,
                new System.Windows.DataObject("Lorrolix.ToolbarKey", key),
                System.Windows.DragDropEffects.Move);
        }

        /// <summary>Drag a row onto another to place it just before that row, or —
        /// dropped on empty space below — at the very end.</summary>
        internal void Drop(object sender, DragEventArgs e)
        {
            // Drops of other data, or of keys not in the order, are ignored.
            if (e.Data.GetData("Lorrolix.ToolbarKey") is not string key ||
                !order.Contains(key))
            {
                return;
            }
            DependencyObject? hit = list.InputHitTest(e.GetPosition(list)) as DependencyObject;
            // Walk up to the ListBoxItem, since the hit may be on inner content.
            while (hit != null && hit is not ListBoxItem)
            {
                hit = VisualTreeHelper.GetParent(hit);
            }
            // A drop on empty space below the rows targets index order.Count, which is the end of
            // the list.
            int to = hit is ListBoxItem item
                ? list.ItemContainerGenerator.IndexFromContainer(item)
                : order.Count;
            int from = order.IndexOf(key);
            // Removing the key first shifts later rows up by one. Dragging [a,b,c,d,e] item b
            // (index 1) onto e (index 4) gives to = 3, which yields [a,c,d,b,e].
            if (from < to)
            {
                to--;
            }
            order.Remove(key);
            order.Insert(Math.Clamp(to, 0, order.Count), key);
            Rebind();
            // Marks the drop as consumed.
            e.Handled = true;
        }

        internal void ApplyPreset(string[] entries, params string[] hide)
        {
            // Replaces the order list with a new instance, which Rebind then hands to the ListBox.
            order = entries.ToList();
            hidden = hide.ToHashSet(StringComparer.Ordinal);
            foreach (KeyValuePair<string, CheckBox> entry in visibility)
            {
                // Each check box is ticked unless its key is hidden. Hidden keys without a box
                // simply have nothing to update.
                entry.Value.IsChecked = !hidden.Contains(entry.Key);
            }
            Rebind();
        }

        internal Task ApplyMediaPreset()
        {
            // Passes no hide list, so every tool stays visible.
            ApplyPreset(new[] { "player", "music", "logins", "extensions", "downloads", "dock", "reminders",
                "calculator", "hunting", "settings", "menu" });
            return Task.CompletedTask;
        }

        internal Task ApplyStudyPreset()
        {
            ApplyPreset(new[] { "dock", "reminders", "calculator", "player", "music", "downloads", "logins",
                "extensions", "hunting", "settings", "menu" }, new[] { "extensions" });
            return Task.CompletedTask;
        }

        internal Task ApplyMinimalPreset()
        {
            // Hides eight of the eleven tools, leaving only downloads, settings and menu visible.
            ApplyPreset(new[] { "downloads", "settings", "extensions", "dock", "logins", "player", "music", "reminders", "calculator",
                "hunting", "menu" }, new[] { "extensions", "dock", "logins", "player", "music", "reminders", "calculator", "hunting" });
            return Task.CompletedTask;
        }
    }
}
