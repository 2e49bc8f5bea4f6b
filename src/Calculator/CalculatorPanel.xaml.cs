/*
 * Runs a WPF calculator panel that builds an infix expression from keys, keypad buttons and pasted
 * text, evaluates it with a CalculatorEngine, and applies accounting operations such as VAT,
 * discount, margin, currency, withholding and interest, asking for their parameters in small modal
 * dialogs. Input state is split between _expressionPrefix, which holds the operators and closed
 * operands and is mirrored in OperatorText, and ExpressionBox, which holds the operand being
 * typed. _replaceEntry marks that the box currently shows a result, so the next digit overwrites
 * it. Each result is passed through Show, which fills both displays and rebuilds the memory cards.
 * A script stored in the settings runs on a single click and is edited on a double-click, and the
 * engine history can be printed as a table.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using BrisaRa.Desktop.Services;

namespace BrisaRa.Desktop.Calculator;

public partial class CalculatorPanel : UserControl
{
    /// <summary>
    /// Passed unchanged to the engine's three VAT methods. The constructor default is 20.
    /// </summary>
    private readonly decimal _vatRate;
    /// <summary>
    /// Supplies the rate list for currency conversion. When it is null, conversion always fails
    /// with the "no rate defined" message.
    /// </summary>
    private readonly Func<Task<IReadOnlyList<CurrencyRateOption>>>? _currencyRates;
    private readonly DesktopSettings _settings;
    /// <summary>
    /// Delays a single click on the custom function so that a second click can cancel it and open
    /// the editor instead.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _customFunctionClickTimer;
    /// <summary>
    /// True while the box shows a result rather than typed input. AppendEntry clears the box first,
    /// and Backspace does nothing.
    /// </summary>
    private bool _replaceEntry;
    /// <summary>
    /// Left part of the pending expression in engine syntax with ASCII operators, for example "12+"
    /// or "(3*". It is emptied by ClearPendingOperation.
    /// </summary>
    private string _expressionPrefix = string.Empty;
    public CalculatorEngine Engine { get; }
    /// <summary>
    /// Raised with Engine.Result by the "calculator.send" command. With no subscribers the command
    /// does nothing.
    /// </summary>
    public event Action<decimal>? SendToActiveField;

    public CalculatorPanel(int historyLimit = 500, decimal vatRate = 20, Func<Task<IReadOnlyList<CurrencyRateOption>>>? currencyRates = null, DesktopSettings? settings = null)
    {
        InitializeComponent();
        Engine = new CalculatorEngine(historyLimit);
        _vatRate = vatRate;
        _currencyRates = currencyRates;
        // A null argument makes the panel load its own settings, which are later saved back when
        // the custom script changes.
        _settings = settings ?? DesktopSettings.Load();
        // The tick handler stops the timer before running, so each single click runs the function
        // at most once.
        _customFunctionClickTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(450) };
        _customFunctionClickTimer.Tick += (_, _) =>
        {
            _customFunctionClickTimer.Stop();
            RunCustomFunction();
        };
        // The history list is bound directly to the engine's collection, so entries the engine
        // adds appear without a refresh here.
        HistoryList.ItemsSource = Engine.History;
        DataObject.AddPastingHandler(ExpressionBox, ExpressionPaste);
        // Builds the memory cards once up front, so they are visible before any result has been
        // shown.
        BuildMemories();
        // Focus is set only after the control is loaded into a window, where the focus request can
        // take effect.
        Loaded += (_, _) => FocusInput();
    }

    /// <summary>
    /// Maps command ids from outside the panel to actions and ignores unknown ids. The ApplyAsync
    /// calls are not awaited, but ApplyAsync catches its own exceptions. Copy and send use the
    /// engine's last result, not the text in the box.
    /// </summary>
    public void Execute(string command)
    {
        switch (command)
        {
            case "calculator.vatAdd": ApplyAsync("vatAdd"); break;
            case "calculator.vatExclude": ApplyAsync("vatExclude"); break;
            case "calculator.vatExtract": ApplyAsync("vatExtract"); break;
            case "calculator.discount": ApplyAsync("discount"); break;
            case "calculator.margin": ApplyAsync("margin"); break;
            case "calculator.customFunction": RunCustomFunction(); break;
            case "calculator.currency": ApplyAsync("currency"); break;
            case "calculator.withholding": ApplyAsync("withholding"); break;
            case "calculator.stopaj": ApplyAsync("stopaj"); break;
            case "calculator.interest": ApplyAsync("interest"); break;
            case "calculator.copy": System.Windows.Clipboard.SetText(CalculatorEngine.Format(Engine.Result)); break;
            case "calculator.send": SendToActiveField?.Invoke(Engine.Result); break;
            case "calculator.print": Print(); break;
        }
    }

    /// <summary>
    /// The first click restarts the 450 ms timer. If a second click arrives in time, ClickCount is
    /// 2, so the timer is stopped and the editor opens. For example, two clicks 200 ms apart open
    /// the editor and never run the function. Handled stops the click from bubbling further.
    /// </summary>
    private void CustomFunctionMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ClickCount >= 2)
        {
            _customFunctionClickTimer.Stop();
            EditCustomFunction();
        }
        else
        {
            _customFunctionClickTimer.Stop();
            _customFunctionClickTimer.Start();
        }
        e.Handled = true;
    }

    /// <summary>
    /// Each input the script asks for is prompted with a default of 0. Cancelling a prompt throws
    /// OperationCanceledException, which only restores focus without a message. Any other error is
    /// shown in the result area, and the expression state is left as it was.
    /// </summary>
    private void RunCustomFunction()
    {
        try
        {
            var result = CustomFormulaEngine.Execute(_settings.CustomCalculatorFunctionScript, label => PromptDecimal(label, 0));
            // The history label is "ƒ " followed by the script's return expression, so the
            // recorded entry shows the formula rather than the inputs.
            Show(Engine.CustomFunction("ƒ " + CustomFormulaEngine.GetReturnExpression(_settings.CustomCalculatorFunctionScript), result));
            // A successful run discards any pending prefix and marks the box as holding a result,
            // just as Calculate does.
            ClearPendingOperation();
            _replaceEntry = true;
        }
        catch (OperationCanceledException) { FocusInput(); }
        catch (Exception exception) { ResultText.Text = exception.Message; }
    }

    /// <summary>
    /// Opens a modal script editor. Save validates the text before storing and persisting it. An
    /// invalid script keeps the dialog open behind a warning. The cancel button, through IsCancel,
    /// closes the dialog without saving.
    /// </summary>
    private void EditCustomFunction()
    {
        var dialog = new Window
        {
            Title = "Özel Hesap Makinesi Fonksiyonu",
            Width = 620,
            Height = 520,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            ResizeMode = ResizeMode.CanResize,
            Owner = Window.GetWindow(this)
        };
        var editor = new TextBox
        {
            Text = _settings.CustomCalculatorFunctionScript,
            AcceptsReturn = true,
            AcceptsTab = true,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            FontFamily = new FontFamily("Consolas"),
            FontSize = 14,
            Margin = new Thickness(12),
        };
        var save = new System.Windows.Controls.Button { Content = "Kaydet", IsDefault = true, MinWidth = 100, Margin = new Thickness(6), Padding = new Thickness(14, 7, 14, 7) };
        var cancel = new System.Windows.Controls.Button { Content = "İptal", IsCancel = true, MinWidth = 90, Margin = new Thickness(6), Padding = new Thickness(14, 7, 14, 7) };
        save.Click += (_, _) =>
        {
            try
            {
                CustomFormulaEngine.Validate(editor.Text);
                _settings.CustomCalculatorFunctionScript = editor.Text;
                _settings.Save();
                // Setting DialogResult closes the modal window and lets ShowDialog return.
                dialog.DialogResult = true;
            }
            catch (Exception exception)
            {
                System.Windows.MessageBox.Show(exception.Message, "Formül geçersiz", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        };
        var buttons = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
        buttons.Children.Add(cancel);
        buttons.Children.Add(save);
        var content = new Grid();
        content.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        content.RowDefinitions.Add(new RowDefinition());
        content.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        var hint = new TextBlock
        {
            Text = "Sabit: fiyat = 0,028   •   Kullanıcı girişi: adet = input   •   Son satır: return {sonuc}",
            TextWrapping = System.Windows.TextWrapping.Wrap,
            Margin = new Thickness(12, 12, 12, 0),
            Foreground = System.Windows.Media.Brushes.SlateGray
        };
        // The hint stays in row 0 by default, so only the editor and the buttons need explicit
        // rows. The middle row takes the remaining height.
        Grid.SetRow(editor, 1);
        Grid.SetRow(buttons, 2);
        content.Children.Add(hint);
        content.Children.Add(editor);
        content.Children.Add(buttons);
        dialog.Content = content;
        dialog.Loaded += (_, _) =>
        {
            editor.Focus();
            Keyboard.Focus(editor);
        };
        // ShowDialog blocks until the editor closes, after which focus goes back to the expression
        // box.
        dialog.ShowDialog();
        FocusInput();
    }

    /// <summary>
    /// Escape anywhere inside the panel resets the calculation, not just in the expression box.
    /// </summary>
    private void CalculatorPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Escape)
            return;
        ResetCalculation();
        e.Handled = true;
    }

    /// <summary>
    /// Clears the engine's current value, both displays and the pending prefix. Setting
    /// _replaceEntry to false makes Backspace usable again right away.
    /// </summary>
    private void ResetCalculation()
    {
        Engine.ResetCurrent();
        ExpressionBox.Clear();
        ResultText.Text = "0";
        ClearPendingOperation();
        _replaceEntry = false;
        FocusInput();
    }

    private void ExpressionKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            Calculate();
            e.Handled = true;
        }
    }

    /// <summary>
    /// Numpad keys are caught here, before they become text, so that operators build the prefix
    /// instead of landing in the box. Backspace is handled here so that it respects _replaceEntry.
    /// Key.Decimal inserts the current culture's decimal separator, for example "," under a Turkish
    /// culture.
    /// </summary>
    private void ExpressionPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            ResetCalculation();
            e.Handled = true;
            return;
        }

        if (e.Key == Key.Back)
        {
            Backspace();
            e.Handled = true;
            return;
        }

        string? token = e.Key switch
        {
            Key.Add => "+",
            Key.Subtract => "-",
            Key.Multiply => "*",
            Key.Divide => "/",
            Key.Decimal => CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator,
            _ => null
        };
        if (token is null)
            return;
        if (IsOperator(token))
            SetOperator(token);
        else
            AppendEntry(token);
        e.Handled = true;
    }

    /// <summary>
    /// Rejects the whole input if any character is invalid, and otherwise sends each character to
    /// the matching action. Spaces pass the check but match no branch, so they are dropped. Because
    /// Handled is always set, the box never receives raw text, and every change goes through
    /// AppendEntry, SetOperator or SetGrouping.
    /// </summary>
    private void ExpressionPreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        if (!IsValidInput(e.Text))
        {
            e.Handled = true;
            return;
        }

        foreach (var token in e.Text.Select(c => c.ToString()))
        {
            if (IsOperator(token))
                SetOperator(token);
            else if (token is "(" or ")")
                SetGrouping(token);
            else if (char.IsDigit(token[0]) || token is "," or ".")
                AppendEntry(token);
        }
        e.Handled = true;
    }

    /// <summary>
    /// Allows digits, the four operators, parentheses, comma, period and space. An empty string
    /// passes.
    /// </summary>
    private static bool IsValidInput(string text) => text.All(c => char.IsDigit(c) || "+-*/(),. ".Contains(c));

    /// <summary>
    /// Cancels the paste unless it is Unicode text made of allowed characters. An accepted paste
    /// goes into the box as it is, without being split on operators, so a pasted "2+3*4" is later
    /// evaluated whole by Calculate.
    /// </summary>
    private static void ExpressionPaste(object sender, DataObjectPastingEventArgs e)
    {
        if (!e.SourceDataObject.GetDataPresent(DataFormats.UnicodeText)
            || e.SourceDataObject.GetData(DataFormats.UnicodeText) is not string text
            || !IsValidInput(text))
        {
            e.CancelCommand();
        }
    }

    /// <summary>
    /// The button's Tag selects the action. A missing Tag becomes an empty string, and appending it
    /// only clears a shown result.
    /// </summary>
    private void KeypadClick(object sender, RoutedEventArgs e)
    {
        string value = ((Button)sender).Tag?.ToString() ?? string.Empty;
        if (value == "clear")
            ResetCalculation();
        else if (value == "backspace")
            Backspace();
        else if (IsOperator(value))
            SetOperator(value);
        else if (value is "(" or ")")
            SetGrouping(value);
        else
            AppendEntry(value);
        FocusInput();
    }

    private static bool IsOperator(string text) => text is "+" or "-" or "*" or "/";

    /// <summary>
    /// A shown result is replaced rather than extended. For example, after a result of 15, typing 7
    /// leaves "7" in the box, not "157".
    /// </summary>
    private void AppendEntry(string text)
    {
        if (_replaceEntry)
        {
            ExpressionBox.Clear();
            _replaceEntry = false;
        }
        ExpressionBox.Text += text;
        ExpressionBox.CaretIndex = ExpressionBox.Text.Length;
    }

    /// <summary>
    /// Does nothing while a result is shown, so a result cannot be partly edited. Removes one
    /// character from the end of the box.
    /// </summary>
    private void Backspace()
    {
        if (_replaceEntry)
            return;
        if (ExpressionBox.Text.Length > 0)
            ExpressionBox.Text = ExpressionBox.Text[..^1];
        ExpressionBox.CaretIndex = ExpressionBox.Text.Length;
    }

    /// <summary>
    /// Moves the typed operand into the prefix and then appends the operator. For example, box "12"
    /// with an empty prefix gives "12+". Pressing "*" next with an empty box turns "12+" into
    /// "12*". When neither the box nor the prefix has a value, the last engine result starts the
    /// expression.
    /// </summary>
    private void SetOperator(string operation)
    {
        if (TryCurrentValue(out decimal value))
            _expressionPrefix += CalculatorEngine.Format(value);
        else if (string.IsNullOrWhiteSpace(_expressionPrefix))
            _expressionPrefix = CalculatorEngine.Format(Engine.Result);

        // A trailing operator is replaced instead of doubled, so operators pressed one after
        // another keep only the last one.
        if (_expressionPrefix.Length > 0 && IsOperator(_expressionPrefix[^1].ToString()))
            _expressionPrefix = _expressionPrefix[..^1] + operation;
        else
            _expressionPrefix += operation;
        OperatorText.Text = DisplayExpression(_expressionPrefix);
        ExpressionBox.Clear();
        _replaceEntry = false;
    }

    /// <summary>
    /// An opening parenthesis is appended without reading the box, and the box is then cleared. A
    /// closing parenthesis first moves a typed operand into the prefix. For example, prefix "(2+"
    /// with box "3" becomes "(2+3)".
    /// </summary>
    private void SetGrouping(string grouping)
    {
        if (grouping == "(")
        {
            _expressionPrefix += grouping;
        }
        else
        {
            if (TryCurrentValue(out decimal value))
                _expressionPrefix += CalculatorEngine.Format(value);
            _expressionPrefix += grouping;
        }
        OperatorText.Text = DisplayExpression(_expressionPrefix);
        ExpressionBox.Clear();
        _replaceEntry = false;
    }

    /// <summary>
    /// Uses NumberStyles.Number with the current culture, which accepts a leading sign and group
    /// separators. An empty or partial box gives false.
    /// </summary>
    private bool TryCurrentValue(out decimal value) =>
        decimal.TryParse(ExpressionBox.Text, NumberStyles.Number, CultureInfo.CurrentCulture, out value);

    /// <summary>
    /// Only the displayed copy uses the typographic symbols. The prefix keeps ASCII operators for
    /// the engine.
    /// </summary>
    private static string DisplayExpression(string expression) =>
        expression.Replace("*", "×").Replace("/", "÷").Replace("-", "−");

    private void ClearPendingOperation()
    {
        _expressionPrefix = string.Empty;
        OperatorText.Text = string.Empty;
    }

    public void FocusInput()
    {
        ExpressionBox.Focus();
        Keyboard.Focus(ExpressionBox);
        ExpressionBox.CaretIndex = ExpressionBox.Text.Length;
    }

    private void CalculateClick(object sender, RoutedEventArgs e) => Calculate();

    /// <summary>
    /// With a pending prefix, the typed operand is appended and the whole string is evaluated. For
    /// example, "12*" with box "3" becomes "12*3". A prefix ending in ")" can be evaluated without
    /// an operand. Otherwise the result is "Eksik değer." Without a prefix, the box text is
    /// evaluated directly, which covers pasted expressions. Errors only replace the result text, so
    /// the input can still be corrected.
    /// </summary>
    private void Calculate()
    {
        try
        {
            if (!string.IsNullOrWhiteSpace(_expressionPrefix))
            {
                string fullExpression = _expressionPrefix;
                if (TryCurrentValue(out decimal rightValue))
                    fullExpression += CalculatorEngine.Format(rightValue);
                else if (!fullExpression.EndsWith(')'))
                    throw new FormatException("Eksik değer.");
                Show(Engine.Calculate(fullExpression));
                ClearPendingOperation();
                _replaceEntry = true;
                return;
            }

            Show(Engine.Calculate(ExpressionBox.Text));
            _replaceEntry = true;
        }
        catch (Exception exception) { ResultText.Text = exception.Message; }
    }

    /// <summary>
    /// The handler is async void, but ApplyAsync catches its exceptions, so none escape to the
    /// dispatcher. The button's Tag must be the operation name.
    /// </summary>
    private async void AccountingClick(object sender, RoutedEventArgs e) => await ApplyAsync((string)((Button)sender).Tag);

    /// <summary>
    /// The operand is the box text evaluated as an expression, or the last engine result when the
    /// box is empty. Parameters are prompted with the defaults shown. A cancelled prompt throws
    /// OperationCanceledException, which lands in the general catch, is logged, and its message is
    /// shown. For currency, any failure shows one fixed message instead.
    /// </summary>
    private async Task ApplyAsync(string operation)
    {
        try
        {
            decimal value = string.IsNullOrWhiteSpace(ExpressionBox.Text) ? Engine.Result : ExpressionEvaluator.Evaluate(ExpressionBox.Text);
            decimal result = operation switch
            {
                "vatAdd" => Engine.AddVat(value, _vatRate),
                "vatExclude" => Engine.ExcludeVat(value, _vatRate),
                "vatExtract" => Engine.ExtractVat(value, _vatRate),
                "discount" => Engine.Discount(value, PromptDecimal("İskonto oranı (%)", 10)),
                "margin" => Engine.Margin(value, PromptDecimal("Kâr marjı (%)", 20)),
                "currency" => await ConvertCurrencyAsync(value),
                "withholding" => Engine.Withholding(value, PromptDecimal("Tevkifat payı", 5), PromptDecimal("Tevkifat paydası", 10)),
                "stopaj" => Engine.Stopaj(value, PromptDecimal("Stopaj oranı (%)", 20)),
                "interest" => Engine.Interest(value, PromptDecimal("Yıllık faiz (%)", 30), (int)PromptDecimal("Gün", 30)),
                _ => value
            };
            Show(result);
            ClearPendingOperation();
            _replaceEntry = true;
        }
        catch (Exception exception)
        {
            AppLog.Error(exception, "Hesap makinesi işlemi: " + operation);
            ResultText.Text = operation == "currency" ? "Döviz kurları okunamadı." : exception.Message;
        }
    }

    /// <summary>
    /// A null provider is treated as an empty list, which throws before any dialog opens. The
    /// selected currency code and rate are passed with "TL" as the other currency.
    /// </summary>
    private async Task<decimal> ConvertCurrencyAsync(decimal value)
    {
        var rates = _currencyRates is null ? Array.Empty<CurrencyRateOption>() : await _currencyRates();
        if (rates.Count == 0)
            throw new InvalidOperationException("Aktif firma için tanımlı döviz kuru bulunamadı.");
        var conversion = PromptCurrencyRate(rates);
        return Engine.ConvertCurrency(value, conversion.Rate, conversion.Currency, "TL");
    }

    /// <summary>
    /// Fills both displays with the same formatted value and puts the caret at the end. Rebuilding
    /// the cards keeps the memory panel in step with the engine after every operation.
    /// </summary>
    private void Show(decimal value)
    {
        ResultText.Text = CalculatorEngine.Format(value);
        ExpressionBox.Text = CalculatorEngine.Format(value);
        ExpressionBox.CaretIndex = ExpressionBox.Text.Length;
        BuildMemories();
    }

    /// <summary>
    /// Rebuilds one card per engine memory slot from scratch. The loop counter is copied into index
    /// because a for-loop variable is shared by all iterations. Capturing i directly would make
    /// every button act on the slot after the last one.
    /// </summary>
    private void BuildMemories()
    {
        MemoryItems.Items.Clear();
        for (int i = 0; i < Engine.Memories.Length; i++)
        {
            int index = i;
            var buttons = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            // M+ and M− use Engine.Result, not the unevaluated text in the box.
            buttons.Children.Add(MemoryButton("M+", () => Engine.MemoryAdd(index, Engine.Result)));
            buttons.Children.Add(MemoryButton("M−", () => Engine.MemorySubtract(index, Engine.Result)));
            buttons.Children.Add(MemoryButton("MR", () => Show(Engine.Memories[index])));
            buttons.Children.Add(MemoryButton("MC", () => Engine.MemoryClear(index)));
            var panel = new StackPanel();
            panel.Children.Add(new TextBlock { Text = Engine.MemoryNames[i], FontSize = 10, Foreground = System.Windows.Media.Brushes.SlateGray });
            panel.Children.Add(new TextBlock { Text = CalculatorEngine.Format(Engine.Memories[i]), FontSize = 15, FontWeight = FontWeights.SemiBold, Margin = new Thickness(2, 2, 2, 4) });
            panel.Children.Add(buttons);
            MemoryItems.Items.Add(new Border { Child = panel, Background = System.Windows.Media.Brushes.White, BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(226, 232, 240)), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(9), Padding = new Thickness(7), Margin = new Thickness(2) });
        }
    }

    /// <summary>
    /// Each click runs its action and then rebuilds all cards, so the stored values shown are
    /// always current.
    /// </summary>
    private Button MemoryButton(string text, Action action)
    {
        var button = new Button
        {
            Content = text,
            Padding = new Thickness(6, 2, 6, 2),
            MinHeight = 25,
            FontSize = 10,
            Margin = new Thickness(1)
        };
        button.Click += (_, _) => { action(); BuildMemories(); };
        return button;
    }

    /// <summary>
    /// Shows a modal prompt with the default value selected. It returns a value only when OK is
    /// pressed and the text parses in the current culture. Closing the window, empty text or a lone
    /// "-" throws OperationCanceledException, which callers treat as a cancel.
    /// </summary>
    private static decimal PromptDecimal(string title, decimal defaultValue)
    {
        var dialog = new Window
        {
            Title = title,
            Width = 320,
            Height = 150,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            ResizeMode = ResizeMode.NoResize
        };
        var box = new TextBox { Text = defaultValue.ToString(CultureInfo.CurrentCulture), Margin = new Thickness(12), FontSize = 18 };
        ConfigureNumericInput(box);
        var ok = new System.Windows.Controls.Button { Content = "Tamam", IsDefault = true, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(12) };
        ok.Click += (_, _) => dialog.DialogResult = true;
        dialog.Content = new StackPanel { Children = { box, ok } };
        dialog.Loaded += (_, _) =>
        {
            box.Focus();
            Keyboard.Focus(box);
            box.SelectAll();
        };
        return dialog.ShowDialog() == true && decimal.TryParse(box.Text, NumberStyles.Number, CultureInfo.CurrentCulture, out decimal value)
            ? value
            : throw new OperationCanceledException();
    }

    /// <summary>
    /// The local function is declared before the controls exist, hence the null! placeholders. It
    /// runs only from events raised after both are assigned. Negative input is blocked in the rate
    /// box, and a rate of zero counts as a cancel. The return value is the option's Code, while the
    /// list displays Label.
    /// </summary>
    private static (string Currency, decimal Rate) PromptCurrencyRate(IReadOnlyList<CurrencyRateOption> rates)
    {
        ComboBox currency = null!;
        TextBox rate = null!;
        void SyncRateFromSelection()
        {
            if (currency.SelectedItem is CurrencyRateOption selected)
                rate.Text = selected.Rate.ToString(CultureInfo.CurrentCulture);
            rate.Focus();
            Keyboard.Focus(rate);
            rate.SelectAll();
        }

        var dialog = new Window
        {
            Title = "Döviz çevirici",
            Width = 380,
            Height = 230,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            ResizeMode = ResizeMode.NoResize
        };
        // The first option is preselected, and the caller has already ensured that the list is not
        // empty.
        currency = new ComboBox { ItemsSource = rates, DisplayMemberPath = "Label", SelectedIndex = 0, Margin = new Thickness(12, 12, 12, 4), FontSize = 16 };
        rate = new TextBox { Margin = new Thickness(12, 4, 12, 4), FontSize = 18 };
        ConfigureNumericInput(rate, false);
        var ok = new System.Windows.Controls.Button { Content = "Hesapla", IsDefault = true, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(12), MinWidth = 90 };
        currency.SelectionChanged += (_, _) => SyncRateFromSelection();
        ok.Click += (_, _) => dialog.DialogResult = true;
        dialog.Content = new StackPanel { Children =
        {
            new TextBlock { Text = "Döviz", Margin = new Thickness(12, 10, 12, 0), Foreground = System.Windows.Media.Brushes.SlateGray },
            currency,
            new TextBlock { Text = "Kur", Margin = new Thickness(12, 6, 12, 0), Foreground = System.Windows.Media.Brushes.SlateGray },
            rate,
            ok
        } };
        // The initial selection is set before the SelectionChanged handler is attached, so it does
        // not fire that handler. Loaded fills the rate from it instead.
        dialog.Loaded += (_, _) => SyncRateFromSelection();
        if (dialog.ShowDialog() != true
            || currency.SelectedItem is not CurrencyRateOption selected
            || !decimal.TryParse(rate.Text, NumberStyles.Number, CultureInfo.CurrentCulture, out decimal rateValue)
            || rateValue <= 0)
            throw new OperationCanceledException();
        return (selected.Code, rateValue);
    }

    /// <summary>
    /// Checks typed and pasted text against the text the edit would produce. Space is also blocked
    /// at the key level.
    /// </summary>
    private static void ConfigureNumericInput(TextBox box, bool allowNegative = true)
    {
        box.PreviewTextInput += (_, e) => e.Handled = !IsValidDecimalEdit(box, e.Text, allowNegative);
        box.PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.Space)
                e.Handled = true;
        };
        DataObject.AddPastingHandler(box, (_, e) =>
        {
            if (!e.SourceDataObject.GetDataPresent(DataFormats.UnicodeText)
                || e.SourceDataObject.GetData(DataFormats.UnicodeText) is not string text
                || !IsValidDecimalEdit(box, text, allowNegative))
                e.CancelCommand();
        });
    }

    /// <summary>
    /// Builds the text as it would look after the selection is replaced, then accepts an empty
    /// string, a lone "-" when allowed, or digits with at most one decimal separator. With ",", the
    /// text "12,5" passes, but "1,2,3" fails at its second separator. The counter increases only
    /// when a separator matches, because &amp;&amp; short-circuits. Group separators are rejected.
    /// </summary>
    private static bool IsValidDecimalEdit(TextBox box, string insertedText, bool allowNegative)
    {
        var candidate = box.Text.Remove(box.SelectionStart, box.SelectionLength).Insert(box.SelectionStart, insertedText);
        if (candidate.Length == 0)
            return true;
        string decimalSeparator = CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator;
        int index = 0;
        if (allowNegative && candidate[0] == '-')
            index++;
        if (index == candidate.Length)
            return true;
        int separators = 0;
        while (index < candidate.Length)
        {
            if (char.IsDigit(candidate[index]))
            {
                index++;
                continue;
            }
            if (candidate.AsSpan(index).StartsWith(decimalSeparator, StringComparison.Ordinal) && separators++ == 0)
            {
                index += decimalSeparator.Length;
                continue;
            }
            return false;
        }
        return true;
    }

    private void PrintClick(object sender, RoutedEventArgs e) => Print();

    /// <summary>
    /// Builds a flow document with a title, the print time and a three-column table of time,
    /// expression with detail, and formatted result, one row per history entry. It prints only if
    /// the print dialog is confirmed. With an empty history, only the header and an empty table are
    /// printed.
    /// </summary>
    private void Print()
    {
        // An infinite ColumnWidth keeps the FlowDocument in a single column instead of splitting
        // the page into several.
        var document = new System.Windows.Documents.FlowDocument { PagePadding = new Thickness(28), FontSize = 10, ColumnWidth = double.PositiveInfinity };
        document.Blocks.Add(new System.Windows.Documents.Paragraph(new System.Windows.Documents.Run("BrisaRa Hesap Makinesi — İşlem Geçmişi")) { FontSize = 16, FontWeight = FontWeights.Bold });
        document.Blocks.Add(new System.Windows.Documents.Paragraph(new System.Windows.Documents.Run($"Yazdırma: {DateTime.Now:dd.MM.yyyy HH:mm}")));
        var table = new System.Windows.Documents.Table();
        table.Columns.Add(new System.Windows.Documents.TableColumn { Width = new GridLength(110) });
        table.Columns.Add(new System.Windows.Documents.TableColumn());
        table.Columns.Add(new System.Windows.Documents.TableColumn { Width = new GridLength(110) });
        var group = new System.Windows.Documents.TableRowGroup();
        table.RowGroups.Add(group);
        foreach (var item in Engine.History)
        {
            var row = new System.Windows.Documents.TableRow();
            row.Cells.Add(new System.Windows.Documents.TableCell(new System.Windows.Documents.Paragraph(new System.Windows.Documents.Run(item.Time.ToString("dd.MM.yyyy HH:mm")))));
            row.Cells.Add(new System.Windows.Documents.TableCell(new System.Windows.Documents.Paragraph(new System.Windows.Documents.Run(item.Expression + " — " + item.Detail))));
            row.Cells.Add(new System.Windows.Documents.TableCell(new System.Windows.Documents.Paragraph(new System.Windows.Documents.Run(CalculatorEngine.Format(item.Result)))));
            group.Rows.Add(row);
        }
        document.Blocks.Add(table);
        var printDialog = new System.Windows.Controls.PrintDialog();
        if (printDialog.ShowDialog() == true)
            printDialog.PrintDocument(((System.Windows.Documents.IDocumentPaginatorSource)document).DocumentPaginator, "BrisaRa hesap makinesi geçmişi");
    }
}
