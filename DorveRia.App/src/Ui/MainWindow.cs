/*
 * Builds the single window that shows the mirroring state, asks for the pairing code, lists nearby
 * head units, reports macOS permissions and edits settings, then keeps all of it current from the
 * shared Parts. The constructor only lays out controls and wires handlers. Begin starts the mirror
 * and a 400 ms timer, and Refresh reads Mirror, Platform and Capture each time and pushes the
 * result into the controls. Refresh also runs on every Mirror.Changed, posted to the UI thread,
 * and right after Toggle. Setting controls write straight into parts.Settings, and most of them
 * then call Mirror.ApplySettings.
 */
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using DorveRia.Platform;
using CoreApp = DorveRia.Core.App;
using DorveRia.Core;
using DorveRia.Core.Link;
using DorveRia.Core.Protocol;
using DorveRia.Core.Video;

namespace DorveRia.App.Ui;

/// <summary>
/// The whole interface is one small window with one purpose: show the state of the connection,
/// what is missing, and the one button that starts or stops the picture. Everything a driver
/// should not need to know about (encoders, formats) stays out of it; what the developer needs
/// is in the report they can copy.
/// </summary>
sealed class MainWindow : Window
{
    /// <summary>
    /// Shared services for the whole window; Mirror, Platform, Capture, Settings and Log are all
    /// reached through it.
    /// </summary>
    readonly Parts _parts;
    readonly Mirror _mirror;
    /// <summary>
    /// Polls Refresh so that permission and capture changes, which raise no event here, still show
    /// up within 400 ms.
    /// </summary>
    readonly DispatcherTimer _timer;

    // What the window is showing on purpose instead of reality: "code", "cars", "noperm" or "showing".
    readonly string? _pretend;
    /// <summary>
    /// Status dot whose colour Refresh picks from the mirror state.
    /// </summary>
    readonly Ellipse _dot;
    readonly TextBlock _title, _detail, _stats, _help;
    readonly Button _toggle;
    readonly Border _codeCard;
    readonly TextBlock _codeText;
    readonly TextBox _codeBox;
    readonly Border _carsCard;
    readonly StackPanel _carsList;
    /// <summary>
    /// Key of the car list last drawn, compared in FillCars so the rows are rebuilt only when the
    /// set of cars changes.
    /// </summary>
    string _carsShown = string.Empty;

    /// <summary>
    /// Each row is updated by Refresh through Set, from the permission checks and the capture
    /// guard.
    /// </summary>
    readonly PermissionRow _screenRow, _inputRow, _networkRow, _guardRow;
    readonly Button _relaunch;
    readonly StackPanel _displayRow;
    readonly ComboBox _display;
    readonly TextBox _address;

    /// <summary>
    /// State seen by the previous Refresh, kept to spot the moment the mirror enters AwaitingCode.
    /// </summary>
    MirrorState _lastState;
    /// <summary>
    /// «Relaunch to apply» is offered only after screen recording was actually missing in this
    /// run. Otherwise the normal state of a healthy system — screen recording granted — would
    /// show a warning nobody can do anything about.
    /// </summary>
    bool _screenWasMissing;

    public MainWindow(Parts parts)
    {
        _parts = parts;
        _mirror = parts.Mirror;
        // Read once. When set, Begin never starts the mirror and Refresh replaces the real values
        // with a fixed scene.
        _pretend = Program.Asked.Pretend;

        Title = "DorveRia";
        Width = 440;
        Height = 700;
        MinWidth = 360;
        MinHeight = 420;
        Background = Look.Background;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;

        var header = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12 };
        header.Children.Add(Logo());
        header.Children.Add(new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
            Children =
            {
                Widgets.Text("DorveRia", 20, null, FontWeight.SemiBold),
                Widgets.Text(Lang.T("Экран Mac на магнитоле машины"), 13, Look.Muted),
            },
        });

        _dot = new Ellipse { Width = 12, Height = 12, Fill = Look.Muted,
                             VerticalAlignment = VerticalAlignment.Center };
        _title = Widgets.Text(string.Empty, 16, null, FontWeight.SemiBold);
        _detail = Widgets.Text(string.Empty, 13, Look.Muted);
        _stats = Widgets.Text(string.Empty, 12, Look.Muted);
        _help = Widgets.Text(Lang.T("Mac и магнитола должны быть в одной сети Wi‑Fi, например на точке доступа телефона. На магнитоле откройте DorveRia."), 12, Look.Muted);

        _toggle = Widgets.Button(string.Empty, Toggle, primary: true);
        _toggle.HorizontalAlignment = HorizontalAlignment.Left;

        var status = Card(
            new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10,
                Children = { _dot, _title } },
            _detail, _stats, _help, _toggle);

        _codeText = Widgets.Text(Lang.T("Магнитола показывает четыре цифры. Введите их здесь:"), 13);
        _codeBox = new TextBox { Width = 120, MaxLength = 6, FontSize = 22, TextAlignment = TextAlignment.Center,
                                 PlaceholderText = "0000", HorizontalAlignment = HorizontalAlignment.Left };
        // Enter in the code box submits, the same as the connect button beside it.
        _codeBox.KeyDown += (_, e) => { if (e.Key == Key.Enter) SubmitCode(); };
        var codeRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        codeRow.Children.Add(_codeBox);
        codeRow.Children.Add(Widgets.Button(Lang.T("Подключить"), SubmitCode, primary: true));
        codeRow.Children.Add(Widgets.Button(Lang.T("Отмена"), () => _mirror.CancelCode()));
        // Centres the box and both buttons vertically, since the large font makes the box taller
        // than the buttons.
        foreach (var child in codeRow.Children) child.VerticalAlignment = VerticalAlignment.Center;
        _codeCard = Card(
            Widgets.Text(Lang.T("Код с экрана магнитолы"), 15, null, FontWeight.SemiBold),
            _codeText,
            codeRow);
        // The warning border sets this card apart while a code is needed.
        _codeCard.BorderBrush = Look.Warn;

        _carsList = new StackPanel { Spacing = 6 };
        _carsCard = Card(
            Widgets.Text(Lang.T("Магнитолы рядом"), 15, null, FontWeight.SemiBold),
            _carsList);

        _screenRow = new PermissionRow(Lang.T("Запись экрана и системного звука"),
            Lang.T("Чтобы магнитола видела экран Mac."), Lang.T("Разрешить"),
            () => _parts.Platform.Ask(Permission.Screen));
        _inputRow = new PermissionRow(Lang.T("Универсальный доступ"),
            Lang.T("Чтобы касания и клавиатура магнитолы управляли Mac."), Lang.T("Разрешить"),
            () => _parts.Platform.Ask(Permission.Input));
        _networkRow = new PermissionRow(Lang.T("Локальная сеть"),
            Lang.T("macOS не даёт программе искать магнитолу в сети."), Lang.T("Открыть настройки"),
            () => _parts.Platform.OpenSettings(Permission.LocalNetwork));
        // The retry button does something only when Capture is a GuardedCapture. Forgive is
        // expected to clear the trip that Refresh reads through Tripped.
        _guardRow = new PermissionRow(Lang.T("Запись экрана выключена"),
            Lang.T("В прошлый раз программа закрылась, когда включала запись экрана."),
            Lang.T("Попробовать снова"),
            () => { if (_parts.Capture is GuardedCapture g) g.Forgive(); });

        _relaunch = Widgets.Button(Lang.T("Перезапустить программу"), Relaunch);
        _relaunch.HorizontalAlignment = HorizontalAlignment.Left;
        var note = Widgets.Text(Lang.T("macOS применяет разрешение «Запись экрана и системного звука» после перезапуска программы."), 12, Look.Muted);
        var permissions = Card(
            Widgets.Text(Lang.T("Разрешения macOS"), 15, null, FontWeight.SemiBold),
            _screenRow, _inputRow, _networkRow, _guardRow, note, _relaunch);
        // The explanatory note shows and hides together with the relaunch button, whose visibility
        // Refresh decides.
        note.Bind(IsVisibleProperty, _relaunch.GetObservable(IsVisibleProperty));

        var settings = parts.Settings;
        _display = new ComboBox { MinWidth = 220 };
        // This handler is attached before FillDisplays selects the current display, so that
        // selection raises SelectionChanged too. The inequality check below turns it into a no-op.
        _display.SelectionChanged += (_, _) =>
        {
            // Only uint tags pass. The main display carries tag 0 when the setting is 0, so
            // choosing it keeps the follow-the-main-display setting.
            if (_display.SelectedItem is ComboBoxItem item && item.Tag is uint id && id != settings.Display)
            {
                settings.Display = id;
                _mirror.ApplySettings();
            }
        };
        _displayRow = Row(Lang.T("Дисплей"), _display);

        var quality = new ComboBox { MinWidth = 220 };
        // The items are selected before the handler is attached, so building the box does not call
        // ApplySettings. If the stored value matches none of the tags, nothing is selected.
        foreach (var (value, label) in new[] { ("low", Lang.T("Экономное (3 Мбит/с)")), ("normal", Lang.T("Обычное (6 Мбит/с)")), ("high", Lang.T("Высокое (10 Мбит/с)")) })
        {
            var it = new ComboBoxItem { Content = label, Tag = value };
            quality.Items.Add(it);
            if (settings.Quality == value) quality.SelectedItem = it;
        }
        quality.SelectionChanged += (_, _) =>
        {
            if (quality.SelectedItem is ComboBoxItem item && item.Tag is string value && value != settings.Quality)
            {
                settings.Quality = value;
                _mirror.ApplySettings();
            }
        };

        var language = new ComboBox { MinWidth = 220 };
        foreach (var (value, label) in new[] { ("auto", Lang.T("Как в macOS")), ("ru", "Русский"), ("en", "English"), ("ro", "Română"), ("uk", "Українська") })
        {
            var it = new ComboBoxItem { Content = label, Tag = value };
            language.Items.Add(it);
            if (settings.ProgramLanguage == value) language.SelectedItem = it;
        }
        var languageNote = Widgets.Text(string.Empty, 12, Look.Muted);
        // A language change is only saved and announced. Nothing is reapplied, and the note is
        // written in the newly resolved language so the reader can understand it.
        language.SelectionChanged += (_, _) =>
        {
            if (language.SelectedItem is not ComboBoxItem item || item.Tag is not string value
                || value == settings.ProgramLanguage) return;
            settings.ProgramLanguage = value;
            // Resolves the stored choice against the system language, so "auto" still yields a
            // concrete language for the note.
            var now = Lang.Pick(value, Lang.SystemLanguage);
            languageNote.Text = Lang.In(now, "Язык меняется полностью после перезапуска программы.");
        };

        // Pre-filled with the last address the user typed, because ConnectToAddress saves it on
        // every attempt.
        _address = new TextBox { PlaceholderText = "192.168.1.20", Width = 170, Text = settings.ManualAddress };
        _address.KeyDown += (_, e) => { if (e.Key == Key.Enter) ConnectToAddress(); };
        var addressRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        addressRow.Children.Add(_address);
        addressRow.Children.Add(Widgets.Button(Lang.T("Подключить"), ConnectToAddress));

        var preferences = Card(
            Widgets.Text(Lang.T("Настройки"), 15, null, FontWeight.SemiBold),
            _displayRow,
            Row(Lang.T("Качество картинки"), quality),
            Check(Lang.T("Звук Mac в машине"), settings.Sound,
                o => { settings.Sound = o; _mirror.ApplySettings(); }),
            Check(Lang.T("Подключаться к магнитоле самостоятельно"), settings.AutoConnect,
                o => settings.AutoConnect = o),
            Widgets.Text(Lang.T("Адрес магнитолы, если она не находится сама:"), 13),
            addressRow,
            Row(Lang.T("Язык программы"), language),
            languageNote);

        var footer = new StackPanel { Spacing = 8 };
        var buttons = new WrapPanel();
        buttons.Children.Add(Spaced(Widgets.Button(Lang.T("Журнал"), () => _parts.Platform.Reveal(CoreApp.AppPaths.LogFile))));
        buttons.Children.Add(Spaced(Widgets.Button(Lang.T("Скопировать отчёт"), CopyReport)));
        footer.Children.Add(buttons);
        footer.Children.Add(Widgets.Text(Lang.F("DorveRia {0} для Mac", Program.Version), 12, Look.Muted));

        // Horizontal scrolling is off, so cards and wrapped text are sized to the window width
        // instead of growing sideways.
        var scroll = new ScrollViewer
        {
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
            Content = new StackPanel
            {
                Margin = new Thickness(18), Spacing = 14,
                Children = { header, status, _codeCard, _carsCard, permissions, preferences, footer },
            },
        };
        Content = scroll;

        _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(400) };
        _timer.Tick += (_, _) => Refresh();
        // Post moves the update onto the UI thread whichever thread raises Changed.
        _mirror.Changed += () => Dispatcher.UIThread.Post(Refresh);

        // The display list is read once here, and no later code in this class fills it again.
        FillDisplays();
        Refresh();
    }

    /// <summary>Starts automatic search and the refresh loop. Called once the window exists.</summary>
    public void Begin()
    {
        // In pretend mode no real search or connection starts, so the fixed scene in Refresh is
        // the only thing shown.
        if (_pretend is null) _mirror.Start();
        _timer.Start();
        Refresh();
    }

    void Refresh()
    {
        var state = _mirror.State;
        var detail = _mirror.Detail;
        var cars = _mirror.Found;
        var stats = _mirror.Stats;
        var refused = _mirror.LocalNetworkRefused;
        // Screen counts as allowed only if macOS grants it and the capture has not turned itself
        // off.
        var screenAllowed = _parts.Platform.ScreenAllowed() && _parts.Capture.State != CaptureState.TurnedOff;
        var inputAllowed = _parts.Platform.InputAllowed();
        var tripped = _parts.Capture is GuardedCapture g && g.Tripped;

        // Overrides only the local copies, so the mirror itself is untouched. Any pretend value
        // other than the four cases changes nothing.
        switch (_pretend)
        {
            // Shows the state the interface is built for, without a real car. Used to look at it.
            case "code":  state = MirrorState.AwaitingCode; detail = Lang.T("Введите четыре цифры с экрана магнитолы."); break;
            case "showing": state = MirrorState.Showing;
                detail = Lang.F("Экран Mac на магнитоле «{0}».", "BYD DiLink");
                stats = (30, 5.8, 14, 0, 1536, 1000);
                break;
            case "cars":  state = MirrorState.Searching; detail = Lang.T("Найдено несколько магнитол: выберите свою.");
                cars = new[]
                {
                    new FoundCar("a", "BYD Yuan Plus", new System.Net.IPEndPoint(System.Net.IPAddress.Parse("192.168.43.17"), Wire.TcpPort)),
                    new FoundCar("b", "DorveRia",   new System.Net.IPEndPoint(System.Net.IPAddress.Parse("192.168.43.52"), Wire.TcpPort)),
                };
                break;
            case "noperm": state = MirrorState.Searching; detail = Lang.T("Ищу магнитолу в сети Wi‑Fi…");
                refused = true;
                break;
        }

        // The default arm covers Failed and any other state not listed, all shown as a failure.
        _title.Text = state switch
        {
            MirrorState.Paused => Lang.T("Показ остановлен"),
            MirrorState.Searching => Lang.T("Ищу магнитолу"),
            MirrorState.Connecting => Lang.T("Подключаюсь"),
            MirrorState.AwaitingCode => Lang.T("Нужен код с магнитолы"),
            MirrorState.Busy => Lang.T("Магнитола занята"),
            MirrorState.Showing => Lang.T("Экран на магнитоле"),
            _ => Lang.T("Не получилось"),
        };
        // Searching and Connecting fall to the default accent colour. Paused gets the muted
        // colour, which also shows before any state has been reached.
        _dot.Fill = state switch
        {
            MirrorState.Showing => Look.Good,
            MirrorState.AwaitingCode or MirrorState.Busy => Look.Warn,
            MirrorState.Failed => Look.Bad,
            MirrorState.Paused => Look.Muted,
            _ => Look.Accent,
        };
        _detail.Text = detail ?? string.Empty;
        _detail.IsVisible = !string.IsNullOrEmpty(detail);

        // A width of 0 means no frame size is known yet, so the stats line stays hidden until the
        // first picture is measured.
        if (state == MirrorState.Showing && stats.Width > 0)
        {
            _stats.Text = string.Format(System.Globalization.CultureInfo.CurrentCulture,
                Lang.T("{0}×{1} · {2:0} кадров/с · {3:0.0} Мбит/с · отклик {4}"),
                stats.Width, stats.Height, stats.Fps, stats.VideoMbps,
                stats.RttMs >= 0 ? Lang.F("{0} мс", stats.RttMs) : "—");
            // The dropped count is appended only when it is above zero, so a clean stream shows no
            // dropped part at all.
            if (stats.Dropped > 0) _stats.Text += " · " + Lang.F("пропущено {0}", stats.Dropped);
            _stats.IsVisible = true;
        }
        else _stats.IsVisible = false;
        _help.IsVisible = state is MirrorState.Paused or MirrorState.Searching;

        // Matches Toggle: Paused offers to start, and every other state offers to stop, including
        // Searching and Failed.
        SetButtonText(_toggle, state == MirrorState.Paused
            ? Lang.T("Показать экран на магнитоле") : Lang.T("Остановить показ"));
        _codeCard.IsVisible = state == MirrorState.AwaitingCode;
        _codeText.Text = _mirror.WrongCode
            ? Lang.T("Код не подошёл. Введите четыре цифры с экрана магнитолы ещё раз:")
            : Lang.T("Магнитола показывает четыре цифры. Введите их здесь:");
        // Acting only on the transition into AwaitingCode means the 400 ms ticks do not wipe
        // digits the user is typing. The window is brought forward because the code appears on the
        // car screen, not the Mac.
        if (state == MirrorState.AwaitingCode && _lastState != MirrorState.AwaitingCode)
        {
            _codeBox.Text = string.Empty;
            Activate();
            _codeBox.Focus();
        }

        // Once the picture is showing, the list of other cars is hidden even if the mirror still
        // reports some.
        var show = cars.Count > 0 && state != MirrorState.Showing;
        _carsCard.IsVisible = show;
        if (show) FillCars(cars);

        // A tripped capture guard marks screen recording as missing even when macOS has granted
        // it.
        _screenRow.Set(screenAllowed && !tripped, live: true);
        _inputRow.Set(inputAllowed, live: true);
        _networkRow.Set(!refused, refused);
        _guardRow.Set(false, tripped);
        // Sticky for the whole run. Once screen recording has been seen missing, the relaunch
        // offer stays even after the grant arrives, because the grant takes effect only after a
        // restart.
        if (!screenAllowed) _screenWasMissing = true;
        _relaunch.IsVisible = _screenWasMissing && !_parts.Demo;

        // Called on every refresh, so the Mac is kept awake exactly while the picture is being
        // shown.
        _parts.Platform.KeepAwake(state == MirrorState.Showing);
        _lastState = state;
    }

    void FillCars(IReadOnlyList<FoundCar> cars)
    {
        var key = string.Join("|", cars.Select(c => c.Id + c.Address));
        if (key == _carsShown) return;
        _carsShown = key;
        _carsList.Children.Clear();
        foreach (var car in cars)
        {
            var row = new DockPanel { LastChildFill = true };
            // The foreach variable is new on every pass, so each button connects to its own car's
            // endpoint.
            var button = Widgets.Button(Lang.T("Показать"), () => _mirror.ConnectTo(car.Address), primary: false);
            DockPanel.SetDock(button, Dock.Right);
            row.Children.Add(button);
            row.Children.Add(new StackPanel
            {
                VerticalAlignment = VerticalAlignment.Center,
                Children =
                {
                    Widgets.Text(car.Name, 14, null, FontWeight.Normal),
                    Widgets.Text($"{car.Address.Address}", 12, Look.Muted),
                },
            });
            _carsList.Children.Add(row);
        }
    }

    void FillDisplays()
    {
        var displays = _parts.Capture.Displays();
        // With one display, or none, there is nothing to choose, so the row is hidden.
        _displayRow.IsVisible = displays.Count > 1;
        _display.Items.Clear();
        var chosen = _parts.Settings.Display;
        foreach (var d in displays)
        {
            // 0 means "the main display" and follows whichever display is main.
            var item = new ComboBoxItem
            {
                Content = FormattableString.Invariant($"{d.Name} ({d.Width:0}×{d.Height:0})"),
                Tag = d.Main && chosen == 0 ? 0u : d.Id,
            };
            _display.Items.Add(item);
            // With the setting 0, the main display is selected. With a specific id, that display
            // is selected. If the id is no longer present, nothing is selected.
            if (d.Id == chosen || (chosen == 0 && d.Main)) _display.SelectedItem = item;
        }
    }

    void Toggle()
    {
        // Acts on the live mirror state, not on what the button shows, and refreshes at once so
        // the label changes without waiting for the timer.
        if (_mirror.State == MirrorState.Paused) _mirror.Resume(); else _mirror.Pause();
        Refresh();
    }

    void SubmitCode()
    {
        // Keeps digits only, so "12 34" becomes "1234". Text with no digits is ignored, and the
        // box is cleared once a code is sent.
        var code = new string((_codeBox.Text ?? string.Empty).Where(char.IsDigit).ToArray());
        if (code.Length == 0) return;
        _mirror.SubmitCode(code);
        _codeBox.Text = string.Empty;
    }

    void ConnectToAddress()
    {
        var text = (_address.Text ?? string.Empty).Trim();
        // Saved before parsing, so the text typed is what the box shows on the next start.
        _parts.Settings.ManualAddress = text;
        // Wire.TcpPort is passed as the port argument. A null result means the text gave no usable
        // endpoint, and the box is then cleared.
        var endpoint = Discovery.ParseAddress(text, Wire.TcpPort);
        if (endpoint != null) _mirror.ConnectTo(endpoint); else if (text.Length > 0) _address.Text = string.Empty;
    }

    void Relaunch()
    {
        // Closes only when the platform reports that a relaunch was started, so a failed relaunch
        // leaves the window open.
        if (_parts.Platform.Relaunch()) Close();
    }

    /// <summary>
    /// Builds a plain-text report for the clipboard: version and OS, mirror state, stream stats,
    /// capture state, permissions, every display, then up to the last 150 log lines after a
    /// separator.
    /// </summary>
    void CopyReport()
    {
        var report = new System.Text.StringBuilder();
        // Invariant formatting keeps numbers readable the same way whatever the user's locale.
        report.AppendLine(FormattableString.Invariant($"DorveRia {Program.Version} for Mac, {System.Runtime.InteropServices.RuntimeInformation.OSDescription} ({System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture})"));
        report.AppendLine(FormattableString.Invariant($"state: {_mirror.State}: {_mirror.Detail}"));
        var s = _mirror.Stats;
        report.AppendLine(FormattableString.Invariant($"picture: {s.Width}x{s.Height}, {s.Fps:0} fps, {s.VideoMbps:0.0} Mbit/s, rtt {s.RttMs} ms, dropped {s.Dropped}"));
        report.AppendLine(FormattableString.Invariant($"capture: {_parts.Capture.State} {_parts.Capture.Problem}"));
        report.AppendLine(FormattableString.Invariant($"permissions: screen {_parts.Platform.ScreenAllowed()}, input {_parts.Platform.InputAllowed()}, local network refused {_mirror.LocalNetworkRefused}"));
        foreach (var d in _parts.Capture.Displays())
            report.AppendLine(FormattableString.Invariant($"display {d.Id}: {d.Width}x{d.Height} pt at {d.X},{d.Y}, {d.PixelWidth}x{d.PixelHeight} px{(d.Main ? ", main" : string.Empty)}"));
        report.AppendLine("---");
        foreach (var line in _parts.Log.Recent().TakeLast(150)) report.AppendLine(line);
        var clipboard = Clipboard;
        // Without a clipboard the report is dropped. The copy task is not awaited, so the button
        // returns at once.
        if (clipboard != null) _ = clipboard.SetTextAsync(report.ToString());
    }

    static Control Logo()
    {
        try
        {
            // If the bundled icon cannot be loaded, a plain accent-coloured square of the same 52
            // by 52 size keeps the header layout unchanged.
            using var stream = AssetLoader.Open(new Uri("avares://DorveRia/Assets/icon-128.png"));
            return new Image { Source = new Bitmap(stream), Width = 52, Height = 52 };
        }
        catch (Exception)
        {
            return new Border { Width = 52, Height = 52, CornerRadius = new CornerRadius(12), Background = Look.Accent };
        }
    }

    static Border Card(params Control[] children) => new()
    {
        Background = Look.Panel,
        BorderBrush = Look.Line,
        BorderThickness = new Thickness(1),
        CornerRadius = new CornerRadius(12),
        Padding = new Thickness(14),
        Child = new StackPanel { Spacing = 10 }.With(children),
    };

    /// <summary>
    /// Puts a muted caption above the control, used for each labelled setting.
    /// </summary>
    static StackPanel Row(string label, Control control) => new()
    {
        Spacing = 4,
        Children = { Widgets.Text(label, 13, Look.Muted), control },
    };

    /// <summary>
    /// Right and bottom margins space the footer buttons inside the WrapPanel both across and
    /// between wrapped lines.
    /// </summary>
    static Control Spaced(Control control)
    {
        control.Margin = new Thickness(0, 0, 8, 8);
        return control;
    }

    static CheckBox Check(string text, bool on, Action<bool> changed)
    {
        // IsChecked is set before the handler is attached, so creating the box does not call the
        // callback.
        var box = new CheckBox { Content = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, FontSize = 13, Foreground = Look.Text }, IsChecked = on, Focusable = false };
        // An indeterminate value counts as off, since only true passes as on.
        box.IsCheckedChanged += (_, _) => changed(box.IsChecked == true);
        return box;
    }

    static void SetButtonText(Button button, string text)
    {
        // The buttons carry a TextBlock, so the label has to be replaced there.
        if (button.Content is TextBlock block) block.Text = text; else button.Content = text;
    }
}
