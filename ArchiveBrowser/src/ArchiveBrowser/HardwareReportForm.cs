/*
 * Shows a themed dialog with a hardware and acceleration report that is collected in the
 * background once the window first appears. The constructor builds a four-row layout: title,
 * wrapping status label, read-only report text and a button strip. It starts with placeholder
 * text. LoadReportAsync awaits ReportSource.CollectAsync, then fills the status and text and
 * enables copying. On failure it shows the error message instead. BuildReportText turns a
 * HardwareReport into plain text, covering adapters, the CUDA probe status, driver version and
 * devices, then diagnostics and closing lines, and FormatBytes scales memory sizes by powers of
 * 1024.
 */
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using App.Compressor;
using App.Text;
using Jalrinix.Core;

namespace ArchiveBrowser;

internal sealed class HardwareReportForm : Form
{
	private readonly RichTextBox reportBox;
	private readonly Button copyButton;
	private readonly Label statusLabel;

	internal HardwareReportForm()
	{
		// Holds placeholder text until the report arrives. It is read-only but stays in the tab
		// order so the text can be selected and scrolled from the keyboard.
		reportBox = new RichTextBox
		{
			Dock = DockStyle.Fill,
			ReadOnly = true,
			BorderStyle = BorderStyle.None,
			BackColor = Palette.SurfaceColor,
			ForeColor = Palette.TextColor,
			DetectUrls = false,
			ScrollBars = RichTextBoxScrollBars.Vertical,
			Margin = new Padding(0, 0, 0, 18),
			AccessibleName = Localizer.Localize(StringCache.CachedString212(), StringCache.CachedString213()),
			Text = Localizer.Localize(StringCache.CachedString214(), StringCache.CachedString215()),
			TabStop = true
		};
		copyButton = Palette.CreateThemedButton(Localizer.Localize(StringCache.CachedString216(), StringCache.CachedString217()), false);
		statusLabel = Palette.CreateLabel(Localizer.Localize(StringCache.CachedString218(), StringCache.CachedString219()), true);
		Palette.ApplyFormTheme(this);
		Text = Localizer.Localize(StringCache.CachedString220(), StringCache.CachedString221());
		ClientSize = new(740, 550);
		MinimumSize = new(580, 420);
		MaximizeBox = false;
		MinimizeBox = false;
		ShowInTaskbar = false;
		// Rows from top to bottom: title, status label, report box taking all remaining height,
		// then the buttons.
		TableLayoutPanel layout = new()
		{
			Dock = DockStyle.Fill,
			ColumnCount = 1,
			RowCount = 4,
			Padding = new(24),
			BackColor = Palette.SurfaceColor
		};
		layout.ColumnStyles.Add(new(SizeType.Percent, 100));
		layout.RowStyles.Add(new(SizeType.AutoSize));
		layout.RowStyles.Add(new(SizeType.AutoSize));
		layout.RowStyles.Add(new(SizeType.Percent, 100));
		layout.RowStyles.Add(new(SizeType.AutoSize));
		Label title = Palette.CreateLabel(Localizer.Localize(StringCache.CachedString222(), StringCache.CachedString223()), false);
		title.Font = new(Font.FontFamily, 18, FontStyle.Bold);
		title.ForeColor = Palette.AccentColor;
		title.Margin = new(0, 0, 0, 8);
		statusLabel.Margin = new(0, 0, 0, 18);
		statusLabel.TextAlign = ContentAlignment.TopLeft;
		// Caps the status label at the layout's inner width so long text wraps instead of widening
		// the form. Max keeps the width at least 1 when the layout collapses, and a height of 0
		// leaves the height unlimited.
		layout.SizeChanged += delegate(object? _, EventArgs _)
		{
			statusLabel.MaximumSize = new(Math.Max(1, layout.ClientSize.Width - layout.Padding.Horizontal), 0);
		};
		layout.Controls.Add(title, 0, 0);
		layout.Controls.Add(statusLabel, 0, 1);
		layout.Controls.Add(reportBox, 0, 2);
		FlowLayoutPanel buttons = new()
		{
			Dock = DockStyle.Fill,
			AutoSize = true,
			FlowDirection = FlowDirection.RightToLeft,
			WrapContents = false,
			Margin = Padding.Empty
		};
		Button closeButton = Palette.CreateThemedButton(Localizer.Localize(StringCache.CloseText(), StringCache.CloseTextSecondary()), true);
		closeButton.DialogResult = DialogResult.OK;
		closeButton.Margin = Padding.Empty;
		// The copy button stays disabled until a report loads, so it never copies placeholder or
		// error text.
		copyButton.Enabled = false;
		copyButton.Margin = new(0, 0, 10, 0);
		copyButton.Click += OnCopyClick;
		// Right-to-left flow puts the close button at the right edge with copy to its left.
		buttons.Controls.AddRange(new Control[2] { closeButton, copyButton });
		layout.Controls.Add(buttons, 0, 3);
		Controls.Add(layout);
		// Enter and Escape both close the dialog with OK.
		AcceptButton = closeButton;
		CancelButton = closeButton;
		// Applies the width cap once now, since the handler above only runs on later size changes.
		statusLabel.MaximumSize = new(Math.Max(1, layout.ClientSize.Width - layout.Padding.Horizontal), 0);
		// Loading starts on Shown so the window is already visible while collection runs.
		Shown += OnShown;
	}

	private async Task LoadReportAsync()
	{
		try
		{
			HardwareReport report = await ReportSource.CollectAsync();
			// The form may have been closed during the await, and this check avoids touching
			// disposed controls.
			if (!base.IsDisposed && !base.Disposing)
			{
				statusLabel.Text = report.AccelerationDetail;
				reportBox.Text = HardwareReportForm.BuildReportText(report);
				// Moves the caret to the start so the report opens scrolled to the top.
				reportBox.SelectionStart = 0;
				reportBox.ScrollToCaret();
				copyButton.Enabled = true;
			}
		}
		catch (Exception ex) when (!(ex is OutOfMemoryException))
		{
			if (!base.IsDisposed && !base.Disposing)
			{
				statusLabel.Text = Localizer.Localize(StringCache.CachedString677(), StringCache.CachedString678());
				reportBox.Text = Localizer.Localize(StringCache.CachedString679(), StringCache.CachedString680()) + ex.Message;
			}
		}
	}

	internal static string BuildReportText(HardwareReport report)
	{
		global::System.Text.StringBuilder text = new();
		text.AppendLine(Localizer.Localize(StringCache.CachedString224(), StringCache.CachedString225()));
		text.AppendLine(Localizer.Localize(StringCache.CachedString226(), StringCache.CachedString227()) + report.ActiveBackend);
		text.AppendLine(report.AccelerationDetail);
		text.AppendLine();
		text.AppendLine(Localizer.Localize(StringCache.CachedString228(), StringCache.CachedString229()));
		if (report.Adapters.Count == 0)
		{
			// With no adapters, one of two messages is chosen depending on whether any diagnostics
			// were gathered.
			text.AppendLine((report.Diagnostics.Count == 0) ? Localizer.Localize(StringCache.CachedString232(), StringCache.CachedString233()) : Localizer.Localize(StringCache.CachedString230(), StringCache.CachedString231()));
		}
		foreach (AdapterInfo adapter in report.Adapters)
		{
			text.AppendLine(adapter.Name);
			// A software adapter gets an extra localized marker after its vendor; otherwise a
			// cached suffix is appended.
			text.AppendLine(Localizer.Localize(StringCache.CachedString234(), StringCache.CachedString235()) + adapter.Vendor + (adapter.IsSoftware ? Localizer.Localize(StringCache.CachedString236(), StringCache.CachedString237()) : StringCache.CachedString99()));
			text.AppendLine(Localizer.Localize(StringCache.CachedString238(), StringCache.CachedString239()) + FormatBytes(adapter.DedicatedMemoryBytes));
			text.AppendLine(Localizer.Localize(StringCache.CachedString240(), StringCache.CachedString241()) + FormatBytes(adapter.SharedMemoryBytes));
			text.AppendLine();
		}
		text.AppendLine(Localizer.Localize(StringCache.CachedString242(), StringCache.CachedString243()));
		// Any status not listed falls through to the default message.
		text.AppendLine(report.Cuda.Status switch
		{
			GpuProbeStatus.Available => Localizer.Localize(StringCache.CachedString244(), StringCache.CachedString245()),
			GpuProbeStatus.DriverMissing => Localizer.Localize(StringCache.CachedString246(), StringCache.CachedString247()),
			GpuProbeStatus.Failed => Localizer.Localize(StringCache.CachedString248(), StringCache.CachedString249()),
			GpuProbeStatus.UnsupportedPlatform => Localizer.Localize(StringCache.CachedString250(), StringCache.CachedString251()),
			_ => Localizer.Localize(StringCache.CachedString252(), StringCache.CachedString253()),
		});
		// The version is split as major = v / 1000 and minor = (v % 1000) / 10, so 12020 prints as
		// 12 and 2 around the separator.
		if (report.Cuda.DriverApiVersion is int version)
		{
			text.AppendLine(Localizer.Localize(
				$"{StringCache.CachedString254()}{version / 1000}{StringCache.CachedString255()}{version % 1000 / 10}",
				$"{StringCache.CachedString256()}{version / 1000}{StringCache.CachedString255()}{version % 1000 / 10}"));
		}
		foreach (var device in report.Cuda.Devices)
		{
			text.AppendLine();
			text.AppendLine(device.Name);
			text.AppendLine(Localizer.Localize(
				$"{StringCache.CachedString257()}{device.ComputeCapabilityMajor}{StringCache.CachedString255()}{device.ComputeCapabilityMinor}",
				$"{StringCache.CachedString258()}{device.ComputeCapabilityMajor}{StringCache.CachedString255()}{device.ComputeCapabilityMinor}"));
			text.AppendLine(Localizer.Localize(StringCache.CachedString259(), StringCache.CachedString260()) + FormatBytes(device.TotalMemoryBytes));
			text.AppendLine(Localizer.Localize(StringCache.CachedString261(), StringCache.CachedString262()) + device.MultiprocessorCount.ToString(global::System.Globalization.CultureInfo.CurrentCulture));
			// The extra line is added only for devices flagged as compute-prohibited.
			if (device.ComputeProhibited)
			{
				text.AppendLine(Localizer.Localize(StringCache.CachedString263(), StringCache.CachedString264()));
			}
		}
		// Blank or whitespace-only detail is left out.
		if (!string.IsNullOrWhiteSpace(report.Cuda.Detail))
		{
			text.AppendLine(StringCache.CachedString265() + report.Cuda.Detail);
		}
		// The diagnostics heading appears only when at least one diagnostic exists.
		if (report.Diagnostics.Count > 0)
		{
			text.AppendLine(Localizer.Localize(StringCache.CachedString266(), StringCache.CachedString267()));
			foreach (string diagnostic in report.Diagnostics)
			{
				text.AppendLine(diagnostic);
			}
		}
		text.AppendLine();
		text.AppendLine(Localizer.Localize(StringCache.CachedString268(), StringCache.CachedString269()));
		text.AppendLine(Localizer.Localize(StringCache.CachedString270(), StringCache.CachedString271()));
		return text.ToString();
	}

	private static string FormatBytes(ulong bytes)
	{
		string[] units = new string[5]
		{
			StringCache.CachedString272(),
			StringCache.CachedString273(),
			StringCache.CachedString274(),
			StringCache.CachedString275(),
			StringCache.CachedString276()
		};
		// Divides by 1024 until the value is under 1024 or the last unit is reached. For 1536, one
		// pass gives 1.5 in the second unit. Values past the fifth unit keep growing in that unit,
		// and plain byte counts use a separate format string.
		double size = bytes;
		int unitIndex = 0;
		while (size >= 1024.0 && unitIndex < units.Length - 1)
		{
			size /= 1024.0;
			unitIndex++;
		}
		return size.ToString((unitIndex == 0) ? StringCache.CachedString142() : StringCache.CachedString277(), global::System.Globalization.CultureInfo.CurrentCulture) + StringCache.CachedString278() + units[unitIndex];
	}

	private void OnCopyClick(object? sender, EventArgs e)
	{
		try
		{
			// Clipboard.SetText throws ExternalException when the clipboard cannot be opened, and
			// that case is reported in a message box.
			Clipboard.SetText(reportBox.Text);
		}
		catch (global::System.Runtime.InteropServices.ExternalException)
		{
			MessageBox.Show(this, Localizer.Localize(StringCache.CachedString279(), StringCache.CachedString280()), Localizer.Localize(StringCache.CachedString216(), StringCache.CachedString217()), MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
		}
	}

	/// <summary>
	/// Async void suits an event handler. LoadReportAsync catches and displays its own errors.
	/// </summary>
	private async void OnShown(object? sender, EventArgs e)
	{
		await LoadReportAsync();
	}
}
