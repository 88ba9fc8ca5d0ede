/*
 * A WPF window that lists saved originals from a JSON payload and lets the user export one of them
 * to a new file. Picking an item, choosing a destination and ticking the approval box each feed
 * Update, which enables the export button only when all are in place. Export sends a
 * "recovery_export" message through the send delegate and leaves the window busy until Exported or
 * Failed reports the outcome. The ended flag stops every later action, and the "recovery_end"
 * message is sent at most once, either when the user closes the window or never if Ended closed
 * it.
 */
using System.IO;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;

namespace LorvoTo;

public sealed class RecoveryWindow : Window
{
    private readonly string sessionId;
    /// <summary>
    /// Takes a message name and an anonymous payload; results do not come back through the awaited
    /// task but through the public Exported and Failed methods.
    /// </summary>
    private readonly Func<string, object, Task> send;
    private readonly ListBox originals;
    private readonly TextBox destination;
    private readonly CheckBox confirmation;
    private readonly Button export;
    private readonly TextBlock status;
    /// <summary>
    /// Busy is true from the moment Export sends its request until Exported or Failed clears it.
    /// </summary>
    private bool busy;
    private bool ended;

    public RecoveryWindow(JsonElement data, Func<string, object, Task> send)
    {
        this.send = send;
        // GetProperty throws if the payload lacks sessionId; the id is sent with each export and
        // compared against Exported replies.
        sessionId = data.GetProperty("sessionId").GetString()!;
        Title = "Saved originals · RBDagent";
        Width = 700;
        Height = 700;
        MinWidth = 560;
        MinHeight = 500;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Background = new SolidColorBrush(Color.FromRgb(17, 18, 20));
        Foreground = Brushes.White;
        FontSize = 15;
        MaxWidth = SystemParameters.WorkArea.Width;
        MaxHeight = SystemParameters.WorkArea.Height;

        var root = new StackPanel { Margin = new Thickness(24) };
        root.Children.Add(new TextBlock
        {
            Text = "Saved originals",
            FontSize = 24,
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 0, 0, 8),
        });
        root.Children.Add(new TextBlock
        {
            Text = data.GetProperty("displayName").GetString(),
            FontSize = 16,
            Margin = new Thickness(0, 0, 0, 12),
        });
        root.Children.Add(new TextBlock
        {
            Text = "Export an original to a new file. This does not restore or replace the current file, restart a task, or resolve an interrupted action.",
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 16),
        });

        originals = new ListBox { MinHeight = 140, MaxHeight = 240, DisplayMemberPath = "Display" };
        // Each capsule must carry all four properties, and bytes must fit an Int64, or the
        // constructor throws.
        foreach (var item in data.GetProperty("capsules").EnumerateArray())
            originals.Items.Add(new Item(
                item.GetProperty("capsuleId").GetString()!,
                item.GetProperty("path").GetString()!,
                item.GetProperty("bytes").GetInt64(),
                item.GetProperty("sha256").GetString()!));
        // A new selection discards the earlier destination and approval, so an export can never
        // pair one original with a file chosen for another.
        originals.SelectionChanged += (_, _) =>
        {
            confirmation.IsChecked = false;
            destination.Text = "";
            Update();
        };
        root.Children.Add(originals);

        var choose = new Button
        {
            Content = "Choose a new file…",
            MinHeight = 44,
            Padding = new Thickness(18, 8, 18, 8),
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(0, 14, 0, 8),
        };
        choose.Click += (_, _) => ChooseDestination();
        root.Children.Add(choose);
        destination = new TextBox { IsReadOnly = true, MinHeight = 40, TextWrapping = TextWrapping.Wrap };
        root.Children.Add(destination);

        confirmation = new CheckBox
        {
            IsChecked = false,
            MinHeight = 44,
            Foreground = Brushes.White,
            Content = new TextBlock
            {
                Text = "I approve exporting this saved original to the new file shown above.",
                TextWrapping = TextWrapping.Wrap,
                Foreground = Brushes.White,
            },
            Margin = new Thickness(0, 16, 0, 12),
        };
        confirmation.Checked += (_, _) => Update();
        confirmation.Unchecked += (_, _) => Update();
        root.Children.Add(confirmation);

        export = new Button
        {
            Content = "Export a new copy",
            IsEnabled = false,
            MinHeight = 44,
            Padding = new Thickness(18, 8, 18, 8),
        };
        export.Click += async (_, _) => await Export();
        root.Children.Add(export);

        status = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 14, 0, 0) };
        root.Children.Add(status);
        root.Children.Add(new TextBlock
        {
            Text = "Originals remain tied to this saved account connection. A new connection or installation does not transfer them. This companion cannot control the screen while this window is open.",
            TextWrapping = TextWrapping.Wrap,
            Foreground = Brushes.LightGray,
            Margin = new Thickness(0, 20, 0, 12),
        });
        var close = new Button
        {
            Content = "Close",
            MinHeight = 44,
            HorizontalAlignment = HorizontalAlignment.Left,
            Padding = new Thickness(18, 8, 18, 8),
        };
        close.Click += (_, _) => Close();
        root.Children.Add(close);
        Content = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Background = Background, Content = root };
        status.Text = originals.Items.Count == 0
            ? "No readable saved originals belong to this connection."
            : "Choose an original, then a new file inside your current approved write access.";
        // Only a literal JSON true adds the note; false, a missing property or any other kind
        // leaves the status as set above.
        if (data.TryGetProperty("unreadableRecords", out var unreadable) &&
            unreadable.ValueKind == JsonValueKind.True)
            status.Text += " Some saved records could not be read and have been retained for review.";
        // A user close sends "recovery_end" once; when Ended closes the window, ended is already
        // true and nothing is sent.
        Closed += async (_, _) =>
        {
            if (!ended)
            {
                ended = true;
                await send("recovery_end", new { });
            }
        };
    }

    /// <summary>
    /// For example, with an item selected and a destination filled in, the button stays disabled
    /// until the box is ticked, and it is disabled again while an export is pending.
    /// </summary>
    private void Update() =>
        export.IsEnabled = !busy && !ended && originals.SelectedItem is Item &&
            !string.IsNullOrEmpty(destination.Text) && confirmation.IsChecked == true;

    private void ChooseDestination()
    {
        if (busy || ended || originals.SelectedItem is not Item item) return;
        // Any destination change needs fresh approval, including a cancelled dialog.
        confirmation.IsChecked = false;
        var dialog = new SaveFileDialog
        {
            Title = "Export to a new file in your approved folder",
            FileName = Path.GetFileNameWithoutExtension(item.Path) + "-recovered" +
                Path.GetExtension(item.Path),
            AddExtension = false,
            OverwritePrompt = true,
        };
        if (dialog.ShowDialog(this) != true) return;
        // Even after the dialog's overwrite prompt, an existing file or folder at that path is
        // refused and the destination is cleared.
        if (File.Exists(dialog.FileName) || Directory.Exists(dialog.FileName))
        {
            destination.Text = "";
            status.Text = "Choose a file name that does not already exist. Existing files are never replaced.";
            Update();
            return;
        }
        destination.Text = dialog.FileName;
        Update();
    }

    private async Task Export()
    {
        // Repeats the conditions from Update so a click that arrives after the state has changed
        // does nothing.
        if (busy || ended || confirmation.IsChecked != true ||
            originals.SelectedItem is not Item item || string.IsNullOrEmpty(destination.Text)) return;
        // The path is copied before the approval and busy state change, so the request uses
        // exactly the destination the user approved.
        var approvedDestination = destination.Text;
        // Approval is single-use: each export needs the box ticked again.
        confirmation.IsChecked = false;
        busy = true;
        Update();
        status.Text = "Exporting the new copy…";
        await send("recovery_export", new
        {
            sessionId,
            capsuleId = item.CapsuleId,
            destinationPath = approvedDestination,
            confirm = true,
        });
    }

    public void Exported(JsonElement data)
    {
        // A reply for another session is ignored and leaves the window busy.
        if (ended || data.GetProperty("sessionId").GetString() != sessionId) return;
        busy = false;
        confirmation.IsChecked = false;
        // Clearing the destination means the next export needs a newly chosen file, which keeps
        // the never-replace rule.
        destination.Text = "";
        Update();
        status.Text = "Exported a new copy to " + data.GetProperty("path").GetString() +
            ". The saved original and interrupted-task status are unchanged.";
    }

    public void Failed(string message)
    {
        // The destination is kept here, so after re-ticking the box the user can retry the same
        // path.
        if (ended) return;
        busy = false;
        confirmation.IsChecked = false;
        Update();
        status.Text = message;
    }

    public void Ended()
    {
        // Setting ended before Close keeps the Closed handler from sending "recovery_end".
        ended = true;
        confirmation.IsChecked = false;
        Update();
        Close();
    }

    private sealed record Item(string CapsuleId, string Path, long Bytes, string Sha256)
    {
        /// <summary>
        /// The size uses the current culture's group separators, e.g. 1234567 shows as "1,234,567
        /// bytes" under en-US.
        /// </summary>
        public string Display => $"{Path}\n{Bytes:N0} bytes";
    }
}
