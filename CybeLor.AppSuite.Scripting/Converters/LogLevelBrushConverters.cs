using Avalonia;
using Avalonia.Data.Converters;
using Avalonia.Media;
using CybeLor.AppSuite.Controls;
using CybeLor.Controls;
using CybeLor.Windows.Input;
using Microsoft.Extensions.Logging;
using System;

namespace CybeLor.AppSuite.Converters;

/// <summary>
/// Static converters to convert <see cref="LogLevel"/> to <see cref="IBrush"/>.
/// </summary>
static class LogLevelBrushConverters
{
	/// <summary>
	/// Converter to convert <see cref="LogLevel"/> to foreground <see cref="IBrush"/>.
	/// </summary>
	public static readonly IValueConverter Foreground = new FuncValueConverter<LogLevel, IBrush?>(level =>
		IAppSuiteApplication.CurrentOrNull?.FindResourceOrDefault<IBrush?>($"Brush/LogLevel.{level}.Foreground"));
}
