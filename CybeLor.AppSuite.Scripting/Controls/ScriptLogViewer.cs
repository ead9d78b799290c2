/*
 * Streams script log lines from the reader that ScriptManager.Default opens into an observable
 * list shown by a templated list box, colouring each row by its parsed level and following the
 * newest entry. Attaching to the logical tree starts the read loop; detaching closes the reader,
 * which the loop then sees and stops on. The attachment flag and the reader field are shared
 * between these handlers and the loop. Auto-scrolling is a self-rescheduling action that clicking
 * or wheeling over a scrollable list turns off and clearing turns back on, while two observable
 * booleans enable the clear and copy commands.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Media;
using CybeLor.AppSuite.Converters;
using CybeLor.AppSuite.Scripting;
using CybeLor.Collections;
using CybeLor.Controls;
using CybeLor.Threading;
using CybeLor.ViewModels;
using CybeLor.Windows.Input;
using Microsoft.Extensions.Logging;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Input;
using Application = Avalonia.Application;

namespace CybeLor.AppSuite.Controls;

/// <summary>
/// Log viewer control of Script service.
/// </summary>
public class ScriptLogViewer : TemplatedControl
{
	// Static fields.
	static Regex? LogRegex;
	
	
	// Static properties.
	/// <summary>
	/// <see cref="IMultiValueConverter"/> to convert from <see cref="LogLevel"/> to foreground <see cref="IBrush"/>.
	/// </summary>
	public static readonly IMultiValueConverter ItemForegroundConverter = new FuncMultiValueConverter<object, IBrush?>(values =>
	{
		// The bound values must arrive as a list holding the level first and the selection state
		// second; any other shape gives the default brush.
		if (values is not IList valueList)
			return default;
		if (valueList[0] is not LogLevel level
			|| valueList[1] is not bool isSelected)
		{
			return default;
		}
		// Selected rows take the application's highlight brush instead of the level colour.
		if (isSelected)
			return Application.Current?.FindResourceOrDefault<IBrush?>("SystemControlHighlightAltBaseHighBrush");
		// Unselected rows use the level brush, converted with the app culture or the invariant
		// culture when no app is available.
		return LogLevelBrushConverters.Foreground.Convert(level, typeof(IBrush), default, IAppSuiteApplication.CurrentOrNull?.CultureInfo ?? System.Globalization.CultureInfo.InvariantCulture) as IBrush;
	});
	/// <summary>
	/// Property of <see cref="IsAutoScrollingEnabled"/>.
	/// </summary>
	public static readonly StyledProperty<bool> IsAutoScrollingEnabledProperty = AvaloniaProperty.Register<ScriptLogViewer, bool>(nameof(IsAutoScrollingEnabled), true, defaultBindingMode: BindingMode.TwoWay);

	// Fields.
	readonly MutableObservableBoolean canClearLogs = new();
	readonly MutableObservableBoolean canCopySelectedLogs = new();
	readonly ICommand clearLogsCommand;
	readonly ICommand copySelectedLogsCommand;
	/// <summary>
	/// Checked by the read loop and by every place that schedules scrolling, so nothing restarts
	/// while detached.
	/// </summary>
	bool isAttachedToLogicalTree;
	readonly ObservableList<ScriptLogItem> logItems = new();
	ListBox? logListBox;
	ScrollViewer? logListBoxScrollViewer;
	/// <summary>
	/// Set by ReadLogsAsync and cleared by CloseLogReader; a null value makes the read loop exit.
	/// </summary>
	TextReader? logReader;
	readonly ScheduledAction scrollToLatestLogAction;


	/// <summary>
	/// Initialize new <see cref="ScriptLogViewer"/> instance.
	/// </summary>
	public ScriptLogViewer()
	{
		this.clearLogsCommand = new Command(this.ClearLogs, this.canClearLogs);
		this.copySelectedLogsCommand = new Command(this.CopySelectedLogs, this.canCopySelectedLogs);
		// Template bindings to the commands and properties resolve against the control itself.
		this.DataContext = this;
		this.scrollToLatestLogAction = new(() =>
		{
			if (this.logListBoxScrollViewer is null)
				return;
			var viewport = this.logListBoxScrollViewer.Viewport;
			var extent = this.logListBoxScrollViewer.Extent;
			var offset = this.logListBoxScrollViewer.Offset;
			// Scrolls only when content is taller than the viewport; with extent 1000 and viewport
			// 300 the vertical offset becomes 700, the bottom.
			if (extent.Height > viewport.Height)
			{
				this.logListBoxScrollViewer.Offset = new Vector(offset.X,
						extent.Height - viewport.Height
				);
			}
			// Reschedules itself with a delay of 200, so it keeps following new lines until
			// cancelled.
			this.scrollToLatestLogAction.Schedule(200);
		});
		this.GetObservable(IsAutoScrollingEnabledProperty).Subscribe(isEnabled =>
		{
			// Turning auto-scroll on restarts the loop only once a scroll viewer exists and the
			// control is attached.
			if (!isEnabled)
				this.scrollToLatestLogAction.Cancel();
			else if (this.logListBoxScrollViewer is not null && this.isAttachedToLogicalTree)
				this.scrollToLatestLogAction.Schedule();
		});
	}


	/// <summary>
	/// Command to clear logs.
	/// </summary>
	public ICommand ClearLogsCommand => this.clearLogsCommand;


	// Clear logs.
	void ClearLogs()
	{
		this.VerifyAccess();
		// Both commands are disabled before the list empties; the next parsed line re-enables
		// clearing.
		this.canClearLogs.Update(false);
		this.canCopySelectedLogs.Update(false);
		this.logItems.Clear();
		this.IsAutoScrollingEnabled = true;
	}
	
	
	// Close log reader.
	void CloseLogReader()
	{
		var logReader = this.logReader;
		if (logReader is null)
			return;
		// Closing runs in the background with errors ignored, and the field is cleared at once so
		// the loop stops on its next pass.
		logReader.Let(it =>
		{
			_ = Global.RunWithoutErrorAsync(it.Close);
			this.logReader = null;
		});
	}
	
	
	/// <summary>
	/// Command to copy selected logs.
	/// </summary>
	public ICommand CopySelectedLogsCommand => this.copySelectedLogsCommand;


	// Copy selected logs as text.
	void CopySelectedLogs()
	{
		this.VerifyAccess();
		var selectedItems = this.logListBox?.SelectedItems;
		var selectedItemCount = selectedItems?.Count ?? 0;
		if (selectedItemCount == 0)
			return;
		var log = new StringBuilder();
		// Entries are joined with a line break between each pair, so three selected items give two
		// breaks; an entry that is not a log item still adds its break.
		for (var i = 0; i < selectedItemCount; ++i)
		{
			if (i > 0)
				log.AppendLine();
			if (selectedItems![i] is ScriptLogItem logItem)
				log.Append(logItem.Log);
		}
		// The clipboard write is not awaited.
		TopLevel.GetTopLevel(this)?.Clipboard?.SetTextAsync(log.ToString());
	}
	
	
	/// <summary>
	/// Get or set whether auto-scrolling is enabled or not.
	/// </summary>
	public bool IsAutoScrollingEnabled
	{
		get => this.GetValue(IsAutoScrollingEnabledProperty);
		set => this.SetValue(IsAutoScrollingEnabledProperty, value);
	}
	
	
	// Called when template applied.
	protected override void OnApplyTemplate(TemplateAppliedEventArgs e)
	{
		base.OnApplyTemplate(e);
		// Without a part of this name the list box, scrolling and key handling are never wired.
		this.logListBox = e.NameScope.Find<ListBox>("PART_LogListBox")?.Also(it =>
		{
			if (it.ContextMenu is ContextMenu contextMenu)
			{
				contextMenu.Let(it =>
				{
					// The context menu binds to the control so its items reach the commands.
					it.DataContext = this;
				});
			}
			it.ItemsSource = this.logItems;
			it.SelectionChanged += (_, _) =>
				this.canCopySelectedLogs.Update(it.SelectedItems?.Count > 0);
			// The scroll viewer is taken from this observable because it can change when the list
			// box's own template is applied.
			it.GetObservable(Avalonia.Controls.ListBox.ScrollProperty).Subscribe(scroll =>
			{
				this.logListBoxScrollViewer = scroll as ScrollViewer;
				if (this.logListBoxScrollViewer is not null && this.IsAutoScrollingEnabled && this.isAttachedToLogicalTree)
					this.scrollToLatestLogAction.Schedule();
			});
			it.AddHandler(KeyDownEvent, (_, e) =>
			{
				// Command on macOS, Control elsewhere; tunnelling catches the copy shortcut before
				// the list box handles the key.
				var isCommandKeyPressed = Platform.IsMacOS
					? (e.KeyModifiers & KeyModifiers.Meta) != 0
					: (e.KeyModifiers & KeyModifiers.Control) != 0;
				if (isCommandKeyPressed && e.Key == Key.C)
				{
					e.Handled = true;
					this.CopySelectedLogs();
				}
			}, RoutingStrategies.Tunnel);
			it.AddHandler(PointerPressedEvent, (_, _) =>
			{
				if (this.logListBoxScrollViewer is null)
					return;
				// A click on a list that can scroll stops auto-scroll so the reader keeps their
				// position; if everything fits it stays on.
				if (this.logListBoxScrollViewer.Extent.Height > this.logListBoxScrollViewer.Viewport.Height)
					this.IsAutoScrollingEnabled = false;
			}, RoutingStrategies.Tunnel, handledEventsToo: false);
			it.AddHandler(PointerWheelChangedEvent, (_, e) =>
			{
				if (this.logListBoxScrollViewer is null)
					return;
				// Wheel deltas of 0.1 or less are ignored.
				if (Math.Abs(e.Delta.Y) > 0.1)
				{
					if (this.logListBoxScrollViewer.Extent.Height > this.logListBoxScrollViewer.Viewport.Height)
						this.IsAutoScrollingEnabled = false;
				}
			}, RoutingStrategies.Tunnel, handledEventsToo: false);
		});
	}
	

	// Called when attached to logical tree.
	protected override void OnAttachedToLogicalTree(LogicalTreeAttachmentEventArgs e)
	{
		base.OnAttachedToLogicalTree(e);
		this.isAttachedToLogicalTree = true;
		if (this.logListBoxScrollViewer is not null && this.IsAutoScrollingEnabled)
			this.scrollToLatestLogAction.Schedule();
		// The read loop is started without awaiting and runs for as long as the reader stays open.
		this.ReadLogsAsync();
	}
	
	
	// Called when detached from logical tree.
	protected override void OnDetachedFromLogicalTree(LogicalTreeAttachmentEventArgs e)
	{
		// The flag is cleared first so a reader still being opened is closed by ReadLogsAsync when
		// its await returns.
		this.isAttachedToLogicalTree = false;
		this.CloseLogReader();
		this.scrollToLatestLogAction.Cancel();
		base.OnDetachedFromLogicalTree(e);
	}


	// Called when getting focus.
	protected override void OnGotFocus(GotFocusEventArgs e)
	{
		base.OnGotFocus(e);
		// Focus is passed to the list box so it receives the copy shortcut.
		this.logListBox?.Focus();
	}


	// Read logs from file.
	async Task ReadLogsAsync()
	{
		// open log reader
		try
		{
			this.logReader = await ScriptManager.Default.OpenLogReaderAsync(default);
			// Detachment may happen during the await; the fresh reader is then closed at once.
			if (!this.isAttachedToLogicalTree)
			{
				this.CloseLogReader();
				return;
			}
		}
		catch
		{
			// failed to open
			return;
		}

		// read logs
		while (true)
		{
			try
			{
				// read line
				var logReader = this.logReader;
				if (logReader is null)
					break;
				var log = await logReader.ReadLineAsync();
				// A null line does not end the loop; reading is retried so lines appended later
				// are still picked up.
				if (log is null)
					continue;

				// parse log
				LogRegex ??= new Regex(@"^[\d/\:\.\s]+\s+\[(?<Level>[\w]+)\]", RegexOptions.IgnoreCase | RegexOptions.Compiled);
				var match = LogRegex.Match(log);
				if (match.Success)
				{
					this.canClearLogs.Update(true);
					// Names that do not parse as a level fall back to Debug.
					if (!Enum.TryParse<LogLevel>(match.Groups["Level"].Value, out var logLevel))
						logLevel = LogLevel.Debug;
					this.logItems.Add(new(logLevel, log));
				}
			}
			catch
			{
				// Any failure, including reading from a closed reader, ends the loop.
				break;
			}
		}
	}
	
	
	/// <inheritdoc/>
	protected override Type StyleKeyOverride => typeof(ScriptLogViewer);
}


/// <summary>
/// Log item of Script service.
/// </summary>
public class ScriptLogItem
{
	// Fields.
	readonly LogLevel level;


	/// <summary>
	/// Initialize new <see cref="ScriptLogItem"/> instance.
	/// </summary>
	/// <param name="level">Level.</param>
	/// <param name="log">Log.</param>
	internal ScriptLogItem(LogLevel level, string log)
	{
		// Items never change after construction; the raw line is kept whole for display and
		// copying.
		this.Log = log;
		this.level = level;
	}


	/// <summary>
	/// Get level.
	/// </summary>
	public LogLevel Level => this.level;


	/// <summary>
	/// Get raw log content.
	/// </summary>
	public string Log { get; }
	
	
	// To string.
	public override string ToString() => this.Log;
}
