using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace DorveRia.App.Ui;

/// <summary>The few colours of the window: dark, so it does not glare in the cockpit.</summary>
static class Look
{
    public static readonly IBrush Background = new SolidColorBrush(Color.Parse("#16181D"));
    public static readonly IBrush Panel = new SolidColorBrush(Color.Parse("#20232A"));
    public static readonly IBrush Line = new SolidColorBrush(Color.Parse("#33373F"));
    public static readonly IBrush Text = new SolidColorBrush(Color.Parse("#ECEEF2"));
    public static readonly IBrush Muted = new SolidColorBrush(Color.Parse("#9AA1AD"));
    public static readonly IBrush Accent = new SolidColorBrush(Color.Parse("#3D8BFD"));
    public static readonly IBrush Good = new SolidColorBrush(Color.Parse("#34C759"));
    public static readonly IBrush Warn = new SolidColorBrush(Color.Parse("#FFB020"));
    public static readonly IBrush Bad = new SolidColorBrush(Color.Parse("#FF453A"));
}

static class Widgets
{
    public static TextBlock Text(string text, double size, IBrush? brush = null, FontWeight? weight = null) => new()
    {
        Text = text,
        FontSize = size,
        Foreground = brush ?? Look.Text,
        FontWeight = weight ?? FontWeight.Normal,
        TextWrapping = TextWrapping.Wrap,
    };

    /// <summary>A button whose label is a TextBlock, so that a long label wraps.</summary>
    public static Button Button(string text, Action action, bool primary = false)
    {
        var button = new Button
        {
            Content = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, FontSize = 13 },
            Padding = new Thickness(14, 6),
        };
        if (primary)
        {
            button.Background = Look.Accent;
            button.Foreground = Brushes.White;
        }
        button.Click += (_, _) => action();
        return button;
    }

    public static T With<T>(this T panel, params Control[] children) where T : Panel
    {
        panel.Children.AddRange(children);
        return panel;
    }
}

/// <summary>
/// One permission: its name and whether it is given; while it is not, why it is needed and the
/// button that asks for it.
/// </summary>
sealed class PermissionRow : StackPanel
{
    readonly Avalonia.Controls.Shapes.Ellipse _dot;
    readonly TextBlock _state, _explanation;
    readonly Button _button;

    public PermissionRow(string title, string explanation, string buttonText, Action action)
    {
        Spacing = 4;
        _dot = new Avalonia.Controls.Shapes.Ellipse { Width = 10, Height = 10, VerticalAlignment = VerticalAlignment.Center };
        _state = Widgets.Text(string.Empty, 12, Look.Muted);
        _state.VerticalAlignment = VerticalAlignment.Center;
        _explanation = Widgets.Text(explanation, 12, Look.Muted);
        _button = Widgets.Button(buttonText, action);
        _button.HorizontalAlignment = HorizontalAlignment.Left;
        var name = Widgets.Text(title, 13);
        name.VerticalAlignment = VerticalAlignment.Center;
        Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { _dot, name, _state } });
        Children.Add(_explanation);
        Children.Add(_button);
    }

    /// <summary>
    /// Shows whether the permission is given. A row that is not given and not live (nothing the
    /// user can do about it now) is hidden.
    /// </summary>
    public void Set(bool ok, bool live)
    {
        IsVisible = ok || live;
        _dot.Fill = ok ? Look.Good : Look.Warn;
        _state.Text = ok ? DorveRia.Core.Lang.T("Разрешено") : DorveRia.Core.Lang.T("Не разрешено");
        _explanation.IsVisible = !ok;
        _button.IsVisible = !ok;
    }
}
