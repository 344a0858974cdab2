/*
 * Shows a modeless dialog for an archive operation: callers push ArchiveProgress snapshots into
 * UpdateProgress, which rewrites the title, percentage, path, size and timing text, and end the
 * run with FinishWithResult or FinishWithError. Until then, the action button, Escape and any
 * attempt to close the window all go through RequestCancel, which raises CancellationRequested or,
 * when CancellationAvailable answers false, moves straight to the cancelling state. After
 * finishing, the same button closes the form, and a successful finish with the checkbox ticked
 * posts an automatic close. A nested owner-drawn bar paints a proportional fill or a stepping
 * marquee chunk.
 */
namespace ArchiveBrowser;

using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using App.Compressor;
using App.Text;
using Jalrinix.Core;

internal sealed class ProgressForm : Form
{
	private readonly Label titleLabel = Palette.CreateLabel(Localizer.Localize(StringCache.CachedString503(), StringCache.CachedString504()), false);
	private readonly Label percentLabel = Palette.CreateLabel(StringCache.CachedString505(), false);
	private readonly Label pathLabel = Palette.CreateLabel(StringCache.ax(), true);
	private readonly Label detailLabel = Palette.CreateLabel(Localizer.Localize(StringCache.CachedString506(), StringCache.CachedString507()), true);
	private readonly Label timingLabel = Palette.CreateLabel(StringCache.ax(), true);
	private readonly ProgressBar progressBar = new ProgressBar();
	private readonly TextBox logTextBox = new TextBox
	{
		ReadOnly = true,
		Multiline = true,
		ScrollBars = ScrollBars.Vertical,
		BorderStyle = BorderStyle.FixedSingle,
		Dock = DockStyle.Fill
	};
	private readonly Button logButton = Palette.CreateThemedButton(Localizer.Localize(StringCache.BN(), StringCache.Bn()), false);
	private readonly Button actionButton = Palette.CreateThemedButton(Localizer.Localize(StringCache.av(), StringCache.aW()), true);
	private readonly CheckBox closeWhenFinishedCheckBox = new CheckBox
	{
		Text = Localizer.Localize(StringCache.CachedString508(), StringCache.CachedString509()),
		Checked = true,
		AutoSize = true,
		Margin = new Padding(0, 8, 0, 0)
	};
	private readonly TableLayoutPanel layout;
	private bool logVisible;
	/// <summary>
	/// Client height without the log panel, captured in OnShown while the log is hidden or on the
	/// first toggle; the log toggle adds its extra height on top of this value.
	/// </summary>
	private int baseClientHeight;
	private bool succeeded;
	/// <summary>
	/// Set by SetCancelling; it takes priority over IsCancellationRequested in the title text and
	/// makes RequestCancel return early.
	/// </summary>
	private bool cancelling;
	/// <summary>
	/// Keeps more than one close callback from being queued; CloseIfStillFinished clears it when
	/// the callback runs.
	/// </summary>
	private bool autoCloseScheduled;
	private Form? ownerForm;
	/// <summary>
	/// Remembered from the last usable owner, so re-centering after the owner is minimized stays on
	/// that monitor; the cursor's screen is used only if no owner was ever usable.
	/// </summary>
	private Screen? targetScreen;
	private EventHandler? cancellationRequested;
	private Func<bool>? cancellationAvailable;

	/// <summary>
	/// Set by either finish method and never cleared; once true, UpdateProgress, RequestCancel and
	/// SetCancelling do nothing.
	/// </summary>
	internal bool IsFinished { get; private set; }

	internal bool IsCancellationRequested { get; private set; }

	internal bool CloseWhenFinished => closeWhenFinishedCheckBox.Checked;

	internal event EventHandler? CancellationRequested
	{
		add => cancellationRequested += value;
		remove => cancellationRequested -= value;
	}

	/// <summary>
	/// Queried by RequestCancel; a false result skips the event and enters the cancelling state
	/// directly, while a null delegate counts as available.
	/// </summary>
	[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
	internal Func<bool>? CancellationAvailable
	{
		get => cancellationAvailable;
		set => cancellationAvailable = value;
	}

	internal ProgressForm(string operationTitle)
	{
		Palette.ApplyFormTheme(this);
		Text = string.Concat(operationTitle, StringCache.CachedString510());
		ClientSize = new Size(600, 330);
		FormBorderStyle = FormBorderStyle.FixedDialog;
		MaximizeBox = MinimizeBox = false;
		ShowInTaskbar = false;
		layout = new TableLayoutPanel
		{
			Dock = DockStyle.Fill,
			ColumnCount = 1,
			RowCount = 8,
			Padding = new Padding(24),
			BackColor = Palette.BackgroundColor
		};
		layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
		layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 49F));
		layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 35F));
		layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 16F));
		layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 34F));
		layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 31F));
		// Row 5 holds the log box and starts at zero height; OnToggleLogClick resizes it by index,
		// so the row order here must stay as declared.
		layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 0F));
		layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 34F));
		layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
		Controls.Add(layout);

		TableLayoutPanel titleRow = new TableLayoutPanel
		{
			Dock = DockStyle.Fill,
			ColumnCount = 2,
			RowCount = 1,
			Margin = Padding.Empty
		};
		titleRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
		titleRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 175F));
		titleLabel.Font = new Font(Font.FontFamily, 13F, FontStyle.Bold);
		titleLabel.AutoSize = false;
		titleLabel.Dock = DockStyle.Fill;
		titleLabel.AutoEllipsis = true;
		titleLabel.Text = operationTitle;
		percentLabel.Font = new Font(Font.FontFamily, 23F, FontStyle.Bold);
		percentLabel.ForeColor = Palette.AccentColor;
		percentLabel.TextAlign = ContentAlignment.MiddleRight;
		percentLabel.AutoSize = false;
		percentLabel.Dock = DockStyle.Fill;
		titleRow.Controls.Add(titleLabel, 0, 0);
		titleRow.Controls.Add(percentLabel, 1, 0);
		layout.Controls.Add(titleRow, 0, 0);

		pathLabel.AutoSize = false;
		pathLabel.Dock = DockStyle.Fill;
		pathLabel.AutoEllipsis = true;
		layout.Controls.Add(pathLabel, 0, 1);

		progressBar.Dock = DockStyle.Fill;
		progressBar.Margin = new Padding(0, 3, 0, 3);
		layout.Controls.Add(progressBar, 0, 2);

		detailLabel.AutoSize = false;
		detailLabel.Dock = DockStyle.Fill;
		layout.Controls.Add(detailLabel, 0, 3);

		timingLabel.AutoSize = false;
		timingLabel.Dock = DockStyle.Fill;
		layout.Controls.Add(timingLabel, 0, 4);

		logTextBox.BackColor = Palette.SurfaceColor;
		logTextBox.ForeColor = Palette.MutedTextColor;
		logTextBox.Font = new Font(StringCache.CachedString511(), 9F);
		logTextBox.Margin = new Padding(0, 10, 0, 0);
		logTextBox.AccessibleName = Localizer.Localize(StringCache.CachedString512(), StringCache.CachedString513());
		logTextBox.Visible = false;
		layout.Controls.Add(logTextBox, 0, 5);

		closeWhenFinishedCheckBox.ForeColor = Palette.TextColor;
		closeWhenFinishedCheckBox.AccessibleName = Localizer.Localize(StringCache.CachedString508(), StringCache.CachedString509());
		// Ticking the box after a successful finish can trigger the automatic close right away.
		closeWhenFinishedCheckBox.CheckedChanged += OnCloseWhenFinishedChanged;
		layout.Controls.Add(closeWhenFinishedCheckBox, 0, 6);

		TableLayoutPanel buttons = new TableLayoutPanel
		{
			Dock = DockStyle.Fill,
			ColumnCount = 2,
			RowCount = 1,
			Margin = Padding.Empty,
			Padding = new Padding(0, 18, 0, 0)
		};
		buttons.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
		buttons.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 150F));
		logButton.AutoSize = false;
		logButton.Dock = DockStyle.None;
		logButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
		logButton.MinimumSize = new Size(120, 38);
		logButton.Size = new Size(120, 38);
		logButton.Margin = Padding.Empty;
		logButton.Click += OnToggleLogClick;
		Palette.ApplyButtonTheme(actionButton, false);
		actionButton.AutoSize = false;
		actionButton.Dock = DockStyle.None;
		actionButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
		actionButton.MinimumSize = new Size(150, 38);
		actionButton.Size = new Size(150, 38);
		actionButton.Margin = Padding.Empty;
		actionButton.Click += OnActionButtonClick;
		// Escape therefore clicks the action button, which requests cancellation before the finish
		// and closes the form after it.
		CancelButton = actionButton;
		buttons.Controls.Add(logButton, 0, 0);
		buttons.Controls.Add(actionButton, 1, 0);
		layout.Controls.Add(buttons, 0, 7);

		// Closing is vetoed while the operation is unfinished; see HandleFormClosing.
		FormClosing += HandleFormClosing;
	}

	internal void ShowWithOwner(IWin32Window? owner = null)
	{
		// A control owner is resolved to its parent form; an owner that is disposed, hidden or
		// minimized is dropped, and the dialog then appears in the taskbar because no owner window
		// is in front.
		ownerForm = owner switch
		{
			Form form => GetUsableForm(form),
			Control control => GetUsableForm(control.FindForm()),
			_ => null
		};
		ShowInTaskbar = ownerForm == null;
		// Manual placement, because CenterOnOwner sets Location itself.
		StartPosition = FormStartPosition.Manual;
		if (ownerForm != null)
		{
			Show(ownerForm);
			return;
		}
		Show();
	}

	protected override void OnLoad(EventArgs e)
	{
		base.OnLoad(e);
		CenterOnOwner();
	}

	protected override void OnShown(EventArgs e)
	{
		// Records the base height only while the log is hidden, so a later toggle never adds the
		// log height on top of an already enlarged window.
		if (!logVisible)
		{
			baseClientHeight = ClientSize.Height;
		}
		CenterOnOwner();
		base.OnShown(e);
		// FinishWithResult may have run before the handle existed, when TryScheduleAutoClose
		// returned early; this retries the automatic close once the window is up.
		TryScheduleAutoClose();
	}

	private static Form? GetUsableForm(Form? candidate)
	{
		if (candidate == null || candidate.IsDisposed || candidate.Disposing || !candidate.Visible ||
			candidate.WindowState == FormWindowState.Minimized)
		{
			return null;
		}
		return candidate;
	}

	private void CenterOnOwner()
	{
		// The owner is re-checked on each call, since it may have been minimized or closed since
		// ShowWithOwner.
		Form? owner = GetUsableForm(ownerForm) ?? GetUsableForm(base.Owner);
		if (owner != null)
		{
			targetScreen = Screen.FromControl(owner);
		}
		targetScreen ??= Screen.FromPoint(Cursor.Position);
		Rectangle workingArea = targetScreen.WorkingArea;
		Rectangle ownerBounds = owner?.Bounds ?? workingArea;
		// Example: an owner at left 100 and 800 wide with a form 616 wide gives left = 100 + (800
		// - 616) / 2 = 192.
		int left = ownerBounds.Left + (ownerBounds.Width - base.Width) / 2;
		int top = ownerBounds.Top + (ownerBounds.Height - base.Height) / 2;
		// Math.Max keeps the clamp's upper bound from falling below its lower bound when the form
		// is larger than the working area, a case in which Math.Clamp would throw.
		base.Location = new Point(
			Math.Clamp(left, workingArea.Left, Math.Max(workingArea.Left, workingArea.Right - base.Width)),
			Math.Clamp(top, workingArea.Top, Math.Max(workingArea.Top, workingArea.Bottom - base.Height)));
	}

	internal void UpdateProgress(ArchiveProgress? update, TimeSpan elapsed, string operationTitle)
	{
		if (IsFinished)
		{
			return;
		}
		if (update?.IsCompleted == true)
		{
			SetCancelling();
		}
		// A null update or an unlisted phase falls back to the operation title; the cancelling
		// text, then the pending-request text, override any phase text.
		string text = update?.Phase switch
		{
			ArchiveOperationPhase.Preparing => Localizer.Localize(StringCache.CachedString514(), StringCache.CachedString515()),
			ArchiveOperationPhase.Compressing => Localizer.Localize(StringCache.CachedString516(), StringCache.CachedString517()),
			ArchiveOperationPhase.Finalizing => Localizer.Localize(StringCache.CachedString422(), StringCache.CachedString423()),
			ArchiveOperationPhase.Extracting => Localizer.Localize(StringCache.CachedString475(), StringCache.CachedString476()),
			ArchiveOperationPhase.Verifying => Localizer.Localize(StringCache.CachedString422(), StringCache.CachedString423()),
			_ => operationTitle
		};
		if (cancelling)
		{
			text = Localizer.Localize(StringCache.CachedString477(), StringCache.CachedString478());
		}
		else if (IsCancellationRequested)
		{
			text = Localizer.Localize(StringCache.CachedString486(), StringCache.CachedString487());
		}
		titleLabel.Text = text;
		// Discovery means the Preparing phase with no total yet; the bar then runs as a marquee
		// and the detail line shows files and bytes found so far instead of a percentage.
		bool discovery = update?.Phase == ArchiveOperationPhase.Preparing && update.TotalBytes == 0L;
		// Capped at 99.9 so the bar never looks complete before FinishWithResult sets 100; a null
		// update counts as 0.
		double percentage = Math.Min(update?.Percentage ?? 0.0, 99.9);
		// The marquee stops once cancellation has been requested, even while discovery is still
		// reported.
		progressBar.Indeterminate = discovery && !IsCancellationRequested;
		progressBar.Value = percentage;
		percentLabel.Text = discovery ? StringCache.CachedString505() : string.Concat(percentage.ToString(StringCache.CachedString480()), StringCache.CachedString481());
		pathLabel.Text = update?.CurrentPath ?? StringCache.ax();
		// Three cases: discovery counts, completed-of-total bytes when a total is known, or the
		// initial placeholder text.
		detailLabel.Text = discovery
			? Localizer.Localize(string.Concat(update!.FilesDiscovered.ToString(StringCache.BT()), StringCache.CachedString520(), Palette.FormatFileSize(update.BytesDiscovered)), string.Concat(update.FilesDiscovered.ToString(StringCache.BT()), StringCache.CachedString521(), Palette.FormatFileSize(update.BytesDiscovered)))
			: update != null && update.TotalBytes > 0L
				? Localizer.Localize(string.Concat(Palette.FormatFileSize(update.BytesCompleted), StringCache.CachedString518(), Palette.FormatFileSize(update.TotalBytes)), string.Concat(Palette.FormatFileSize(update.BytesCompleted), StringCache.CachedString519(), Palette.FormatFileSize(update.TotalBytes)))
				: Localizer.Localize(StringCache.CachedString506(), StringCache.CachedString507());
		string timing = StringCache.ax();
		// An estimate appears only when work is partly done, at least 2 seconds have passed and
		// the phase is Preparing, Compressing or Finalizing; Extracting and Verifying never show
		// one.
		if (update != null && update.BytesCompleted > 0L && update.BytesCompleted < update.TotalBytes &&
			elapsed.TotalSeconds >= 2.0 && update.Phase is ArchiveOperationPhase.Preparing or ArchiveOperationPhase.Compressing or ArchiveOperationPhase.Finalizing)
		{
			// Remaining time assumes a steady rate: 10 s elapsed with 25 of 100 MB done gives 10 ×
			// (100 / 25 - 1) = 30 s.
			double estimate = elapsed.TotalSeconds * ((double)update.TotalBytes / update.BytesCompleted - 1.0);
			// Non-finite or out-of-range values are dropped before they reach
			// TimeSpan.FromSeconds, which throws when a value is out of range.
			if (double.IsFinite(estimate) && estimate >= 0 && estimate < TimeSpan.MaxValue.TotalSeconds)
			{
				// Rounding up means 29.2 s is shown as 30 s.
				string remaining = FormatDuration(TimeSpan.FromSeconds(Math.Ceiling(estimate)));
				timing = Localizer.Localize(string.Concat(StringCache.CachedString522(), remaining), string.Concat(StringCache.CachedString523(), remaining, StringCache.CachedString524()));
			}
		}
		timingLabel.Text = string.Concat(Localizer.Localize(StringCache.CachedString525(), StringCache.CachedString526()), FormatDuration(elapsed), timing);
		// Title, percentage (left out during discovery), detail and timing are combined so
		// assistive tools read the same state the labels show.
		AccessibleDescription = discovery
			? string.Concat(text, StringCache.CachedString529(), detailLabel.Text, StringCache.CachedString529(), timingLabel.Text)
			: Localizer.Localize(
				string.Concat(text, StringCache.CachedString527(), percentage.ToString(StringCache.CachedString480()), StringCache.CachedString528(), detailLabel.Text, StringCache.CachedString529(), timingLabel.Text),
				string.Concat(text, StringCache.CachedString527(), percentage.ToString(StringCache.CachedString480()), StringCache.CachedString530(), detailLabel.Text, StringCache.CachedString529(), timingLabel.Text));
	}

	internal void AppendLog(string line)
	{
		// Lines are written even while the log panel is hidden, so opening it later shows the full
		// history.
		logTextBox.AppendText(string.Concat(DateTime.Now.ToString(StringCache.CachedString531(), System.Globalization.CultureInfo.CurrentCulture), StringCache.CachedString532(), line, Environment.NewLine));
	}

	internal void RequestCancel()
	{
		// These guards make CancellationRequested fire at most once per form.
		if (IsFinished || cancelling || IsCancellationRequested)
		{
			return;
		}
		if (CancellationAvailable?.Invoke() == false)
		{
			SetCancelling();
			return;
		}
		// From here on the button stays disabled and UpdateProgress shows the pending-request
		// title until a finish call or SetCancelling.
		IsCancellationRequested = true;
		titleLabel.Text = Localizer.Localize(StringCache.CachedString486(), StringCache.CachedString487());
		actionButton.Text = Localizer.Localize(StringCache.CachedString486(), StringCache.CachedString487());
		actionButton.Enabled = false;
		AppendLog(Localizer.Localize(StringCache.CachedString533(), StringCache.CachedString534()));
		cancellationRequested?.Invoke(this, EventArgs.Empty);
	}

	internal void SetCancelling()
	{
		if (IsFinished)
		{
			return;
		}
		cancelling = true;
		// Clearing the request flag lets the cancelling text win in UpdateProgress; cancelling
		// stays set, so RequestCancel keeps returning early.
		IsCancellationRequested = false;
		titleLabel.Text = Localizer.Localize(StringCache.CachedString477(), StringCache.CachedString478());
		actionButton.Text = Localizer.Localize(StringCache.CachedString535(), StringCache.CachedString536());
		actionButton.Enabled = false;
	}

	internal void FinishWithError(string message)
	{
		// An error finish is never successful, so TryScheduleAutoClose will not close the form;
		// the bar keeps its last value and only the marquee is stopped.
		succeeded = false;
		IsFinished = true;
		titleLabel.Text = Localizer.Localize(StringCache.CachedString537(), StringCache.CachedString538());
		titleLabel.ForeColor = Palette.MutedTextColor;
		percentLabel.ForeColor = Palette.MutedTextColor;
		pathLabel.Text = message;
		progressBar.Indeterminate = false;
		ShowCloseButton();
		AppendLog(message);
	}

	internal void FinishWithResult(string message, bool success)
	{
		succeeded = success;
		IsFinished = true;
		progressBar.Indeterminate = false;
		titleLabel.Text = success
			? Localizer.Localize(StringCache.CachedString541(), StringCache.CachedString542())
			: Localizer.Localize(StringCache.CachedString539(), StringCache.CachedString540());
		titleLabel.ForeColor = success ? Palette.SuccessColor : Palette.DangerColor;
		pathLabel.Text = message;
		if (success)
		{
			// Success sets the full 100 that UpdateProgress never reaches; a failure instead
			// repaints the bar in the danger color.
			progressBar.Value = 100;
			percentLabel.Text = StringCache.CachedString543();
		}
		else
		{
			progressBar.Failed = true;
			percentLabel.ForeColor = Palette.DangerColor;
		}
		ShowCloseButton();
		AppendLog(message);
		TryScheduleAutoClose();
	}

	private void ShowCloseButton()
	{
		actionButton.Text = Localizer.Localize(StringCache.L(), StringCache.l());
		actionButton.Enabled = true;
		Palette.ApplyButtonTheme(actionButton, true);
		// Both Enter and Escape now press the close button, and OnActionButtonClick closes because
		// IsFinished is set.
		AcceptButton = actionButton;
		CancelButton = actionButton;
	}

	private void TryScheduleAutoClose()
	{
		// Auto-close needs a successful finish, the checkbox ticked, no callback already queued
		// and a live handle, because BeginInvoke requires a created handle.
		if (!IsFinished || !succeeded || !closeWhenFinishedCheckBox.Checked || autoCloseScheduled || !IsHandleCreated || IsDisposed || Disposing)
		{
			return;
		}
		autoCloseScheduled = true;
		// Posting the close runs it from the message loop after the current handler returns, not
		// inside the caller's stack.
		BeginInvoke(new Action(CloseIfStillFinished));
	}

	private static string FormatDuration(TimeSpan value)
	{
		// From one hour up it shows total hours, then the minutes and seconds within the hour;
		// below that, total minutes and then seconds, so 75 seconds gives minutes 1 and seconds
		// 15.
		return value.TotalHours >= 1
			? $"{(long)value.TotalHours}{StringCache.CachedString544()}{value.Minutes.ToString(StringCache.CachedString545(), System.Globalization.CultureInfo.CurrentCulture)}{StringCache.CachedString544()}{value.Seconds.ToString(StringCache.CachedString545(), System.Globalization.CultureInfo.CurrentCulture)}"
			: $"{(long)value.TotalMinutes}{StringCache.CachedString544()}{value.Seconds.ToString(StringCache.CachedString545(), System.Globalization.CultureInfo.CurrentCulture)}";
	}

	private void OnCloseWhenFinishedChanged(object? sender, EventArgs e)
	{
		TryScheduleAutoClose();
	}

	private void OnToggleLogClick(object? sender, EventArgs e)
	{
		logVisible = !logVisible;
		logTextBox.Visible = logVisible;
		// Falls back to the current height if the log is toggled before OnShown has recorded one.
		if (baseClientHeight == 0)
		{
			baseClientHeight = ClientSize.Height;
		}
		// Row and window grow by the same 180 logical units, scaled to device pixels, and hiding
		// the log returns the window to the base height.
		layout.RowStyles[5].Height = logVisible ? this.LogicalToDevice(180) : 0;
		ClientSize = new Size(ClientSize.Width, baseClientHeight + (logVisible ? this.LogicalToDevice(180) : 0));
		logButton.Text = logVisible ? Localizer.Localize(StringCache.Bv(), StringCache.BW()) : Localizer.Localize(StringCache.BN(), StringCache.Bn());
		// Re-centers so the resized window stays over its owner and inside the working area.
		CenterOnOwner();
	}

	private void OnActionButtonClick(object? sender, EventArgs e)
	{
		if (IsFinished)
		{
			Close();
			return;
		}
		RequestCancel();
	}

	private void HandleFormClosing(object? sender, FormClosingEventArgs e)
	{
		// Once finished, closing goes ahead; before that every close, including a Close call from
		// code, is turned into a cancel request, so a finish method must run first.
		if (IsFinished)
		{
			return;
		}
		e.Cancel = true;
		RequestCancel();
	}

	private void CloseIfStillFinished()
	{
		// Cleared before the checks so that re-ticking the checkbox later can schedule again.
		autoCloseScheduled = false;
		// Conditions are checked again because the checkbox may have been unticked, or the form
		// disposed, between posting and running.
		if (!IsDisposed && !Disposing && IsFinished && succeeded && closeWhenFinishedCheckBox.Checked)
		{
			Close();
		}
	}

	private sealed class ProgressBar : Control
	{
		private double value;
		private bool failed;
		private bool indeterminate;
		private double marqueeOffset;

		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		internal bool Indeterminate
		{
			get => indeterminate;
			// Each set advances the marquee by 0.075 of a sweep, so the chunk moves one step per
			// UpdateProgress call, about 13 steps per sweep, with no timer involved.
			set
			{
				indeterminate = value;
				marqueeOffset = (marqueeOffset + 0.075) % 1.0;
				Invalidate();
			}
		}

		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		internal bool Failed
		{
			get => failed;
			set
			{
				failed = value;
				Invalidate();
			}
		}

		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		internal double Value
		{
			get => value;
			set
			{
				// Out-of-range values are pinned, so 120 paints as a full bar and -5 as an empty
				// one.
				this.value = Math.Clamp(value, 0.0, 100.0);
				Invalidate();
			}
		}

		internal ProgressBar()
		{
			// Double-buffered user painting, so each Invalidate redraws the whole bar without
			// flicker.
			SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint, true);
			AccessibleRole = AccessibleRole.ProgressBar;
			AccessibleName = Localizer.Localize(StringCache.CachedString769(), StringCache.HV());
			BackColor = Palette.BackgroundColor;
		}

		protected override void OnPaint(PaintEventArgs e)
		{
			base.OnPaint(e);
			using var track = new SolidBrush(Palette.HoverBackColor);
			using var fill = new SolidBrush(Failed ? Palette.DangerColor : Palette.AccentStrong);
			e.Graphics.FillRectangle(track, ClientRectangle);
			if (Indeterminate)
			{
				// The chunk is a fifth of the width but at least 20 px; x runs from -chunkWidth at
				// offset 0 to Width at offset 1, so it slides in from the left and out on the
				// right. Width 400 gives chunk 80, and offset 0.5 gives round(480 × 0.5) - 80 =
				// 160.
				int chunkWidth = Math.Max(20, Width / 5);
				int x = (int)Math.Round((Width + chunkWidth) * marqueeOffset) - chunkWidth;
				e.Graphics.FillRectangle(fill, x, 0, chunkWidth, Height);
			}
			else
			{
				// Fill is proportional: width 400 at value 37.5 paints 150 px.
				int width = (int)Math.Round(Width * value / 100.0);
				e.Graphics.FillRectangle(fill, 0, 0, width, Height);
			}
			// Refreshed on every paint, so the accessible text follows the most recent value or
			// the marquee state.
			AccessibleDescription = Indeterminate
				? Localizer.Localize(StringCache.Hv(), StringCache.CachedString515())
				: string.Concat(value.ToString(StringCache.CachedString480()), StringCache.CachedString481());
		}
	}
}
