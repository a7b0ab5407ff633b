/*
 * Shows an inline form for a new product and turns the entries into a column-name-to-value
 * dictionary that is posted to the server. ShowAsync resets the form, makes it visible and returns
 * a task. That task completes with the saved dictionary after a successful save, or with null on
 * cancel. The fixed rows are created once, when the control first loads, by inserting them ahead
 * of the panel's last three children. The user can also add any number of free key/value rows,
 * which are checked for blank names and duplicates before the request is sent.
 */
using System;
using Avalonia.Controls;
using Avalonia.Controls.Notifications;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.VisualTree;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;
using SyreLia.Constants;
using SyreLia.Models;
using SyreLia.Services;

namespace SyreLia.Views;

public partial class NewProductDialog : UserControl
{
    /// <summary>
    /// Replaced on every ShowAsync call; Cancel or a successful save completes it with
    /// TrySetResult, so a second completion attempt is ignored rather than thrown.
    /// </summary>
    private TaskCompletionSource<Dictionary<string, string>?>? _tcs;
    /// <summary>
    /// Must be assigned by the owner before a save, since OnSaveClick sends the request through it.
    /// </summary>
    public SessionService Session = null!;
    /// <summary>
    /// Found by walking up the visual tree on each load and used only to show notifications.
    /// </summary>
    private MainWindow _mainWindow;

    private TextBox _codeBox = null!;
    private TextBox _nameBox = null!;
    private TextBox _salesPriceBox = null!;
    private TextBox _barcodeBox = null!;
    private TextBox _currencyBox = null!;
    private ComboBox _vatCombo = null!;
    private ComboBox _quantityUnitCombo = null!;
    /// <summary>
    /// Guards against building the fixed rows twice when Loaded fires again after the control is
    /// re-attached.
    /// </summary>
    private bool _fieldsBuilt;

    // Dynamic key/value rows for optional fields
    private readonly List<(TextBox Key, TextBox Value)> _customFieldRows = new();

    /// <summary>
    /// Starts hidden; it only becomes visible through ShowAsync.
    /// </summary>
    public NewProductDialog()
    {
        InitializeComponent();
        IsVisible = false;

        Loaded += OnLoaded;
    }

    private void OnLoaded(object? sender, RoutedEventArgs e)
    {
        // The ancestor lookup runs before the guard, so the window reference is refreshed on every
        // load even though the rows are built only once.
        _mainWindow = this.FindAncestorOfType<MainWindow>();

        if (_fieldsBuilt)
            return;

        _fieldsBuilt = true;
        BuildFixedFields();
    }

    private void BuildFixedFields()
    {
        // Each row is inserted at Count - 3, so rows keep their call order: with 3 trailing
        // children, Code goes to index 0, Name to index 1 (Count 4 - 3), and so on.
        _codeBox = AddTextRow(SpreadSheetColumns.Code);
        _nameBox = AddTextRow(SpreadSheetColumns.Name);
        _salesPriceBox = AddTextRow(SpreadSheetColumns.SalesPrice);
        _barcodeBox = AddTextRow(SpreadSheetColumns.Barcode);
        _currencyBox = AddTextRow(SpreadSheetColumns.Currency);
        _vatCombo = AddComboRow(SpreadSheetColumns.AllowedVatValues.ColumnName,
            SpreadSheetColumns.AllowedVatValues.Values);
        _quantityUnitCombo = AddComboRow(SpreadSheetColumns.AllowedQuantityUnitValues.ColumnName,
            SpreadSheetColumns.AllowedQuantityUnitValues.Values);
    }

    private TextBlock CreateLabel(string text)
    {
        var label = new TextBlock
        {
            Text = text, FontSize = 12.5
        };
        // A resource binding rather than a fixed brush, so the label follows theme changes to
        // TextMutedBrush.
        label.Bind(TextBlock.ForegroundProperty, label.GetResourceObservable("TextMutedBrush"));
        return label;
    }

    // Adds a standard labelled textbox row into FieldsPanel (before the optional section)
    private TextBox AddTextRow(string label, bool multiline = false)
    {
        var row = new StackPanel { Spacing = 4 };
        row.Children.Add(CreateLabel(label));

        var box = new TextBox
        {
            AcceptsReturn = multiline,
            Height = multiline ? 70 : double.NaN,
            TextWrapping = TextWrapping.Wrap
        };
        row.Children.Add(box);

        // Assumes FieldsPanel already holds at least three children (the optional-fields section);
        // fewer would make the index negative.
        FieldsPanel.Children.Insert(FieldsPanel.Children.Count - 3, row); // before the optional-fields section
        return box;
    }

    private ComboBox AddComboRow(string label, IEnumerable<string> options)
    {
        var row = new StackPanel { Spacing = 4 };
        row.Children.Add(CreateLabel(label));

        var combo = new ComboBox
        {
            ItemsSource = options.ToList(),
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        row.Children.Add(combo);

        FieldsPanel.Children.Insert(FieldsPanel.Children.Count - 3, row);
        return combo;
    }

    private void OnAddCustomFieldClick(object? sender, RoutedEventArgs e)
    {
        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,*,Auto")
        };

        var keyBox = new TextBox
        {
            PlaceholderText = "Emri i fushës"
        };
        var valBox = new TextBox
        {
            PlaceholderText = "Vlera",
            Margin = new Avalonia.Thickness(8, 0, 8, 0)
        };
        var removeBtn = new Button
        {
            Content = "✕",
            Padding = new Avalonia.Thickness(8, 4),
            Background = Brushes.Transparent,
            BorderThickness = new Avalonia.Thickness(0)
        };

        Grid.SetColumn(keyBox, 0);
        Grid.SetColumn(valBox, 1);
        Grid.SetColumn(removeBtn, 2);

        // The closure captures this row and key box, so removal matches the tuple by key-box
        // reference and leaves other rows with equal text untouched.
        removeBtn.Click += (_, _) =>
        {
            CustomFieldsPanel.Children.Remove(row);
            _customFieldRows.RemoveAll(r => r.Key == keyBox);
        };

        row.Children.Add(keyBox);
        row.Children.Add(valBox);
        row.Children.Add(removeBtn);

        CustomFieldsPanel.Children.Add(row);
        _customFieldRows.Add((keyBox, valBox));
    }

    // ---------------- public entry point ----------------

    public Task<Dictionary<string, string>?> ShowAsync()
    {
        // ClearForm touches the boxes created in BuildFixedFields, so the control must have loaded
        // before ShowAsync is called.
        ClearForm();
        IsVisible = true;
        _tcs = new TaskCompletionSource<Dictionary<string, string>?>();
        return _tcs.Task;
    }

    private void ClearForm()
    {
        ErrorText.IsVisible = false;
        ErrorText.Text = "";

        _codeBox.Text = "";
        _nameBox.Text = "";
        _salesPriceBox.Text = "";
        _barcodeBox.Text = "";
        _currencyBox.Text = "";
        _vatCombo.SelectedItem = null;
        _quantityUnitCombo.SelectedItem = null;

        // Both the visual rows and the tracking list are cleared together; OnSaveClick reads only
        // the list, so they must stay in step.
        CustomFieldsPanel.Children.Clear();
        _customFieldRows.Clear();
    }

    private void OnCancelClick(object? sender, RoutedEventArgs e)
    {
        IsVisible = false;
        // Completes the pending ShowAsync task with null, meaning nothing was saved.
        _tcs?.TrySetResult(null);
    }

    private async void OnSaveClick(object? sender, RoutedEventArgs e)
    {
        // Disabled for the whole save, which also blocks Enter in OnKeyDown; every early return
        // re-enables it.
        SaveButton.IsEnabled = false;

        var result = new Dictionary<string, string>();

        // Checks run in form order and stop at the first failure, so only one error message is
        // shown at a time.
        if (!RequireText(SpreadSheetColumns.Code, _codeBox.Text, result))
        {
            SaveButton.IsEnabled = true;
            return;
        }

        if (!RequireText(SpreadSheetColumns.Name, _nameBox.Text, result))
        {
            SaveButton.IsEnabled = true;
            return;
        }

        if (!RequireNumber(SpreadSheetColumns.SalesPrice, _salesPriceBox.Text, result))
        {
            SaveButton.IsEnabled = true;
            return;
        }

        if (!RequireText(SpreadSheetColumns.Barcode, _barcodeBox.Text, result))
        {
            SaveButton.IsEnabled = true;
            return;
        }

        if (!RequireText(SpreadSheetColumns.Currency, _currencyBox.Text, result))
        {
            SaveButton.IsEnabled = true;
            return;
        }

        if (!RequireSelection(SpreadSheetColumns.AllowedVatValues.ColumnName, _vatCombo, result))
        {
            SaveButton.IsEnabled = true;
            return;
        }

        if (!RequireSelection(SpreadSheetColumns.AllowedQuantityUnitValues.ColumnName, _quantityUnitCombo, result))
        {
            SaveButton.IsEnabled = true;
            return;
        }

        // Seeded with the fixed column names and compared case-insensitively, so a custom key such
        // as a differently-cased copy of a fixed column name is rejected as a duplicate.
        var seen = new HashSet<string>(result.Keys, System.StringComparer.OrdinalIgnoreCase);
        foreach (var (keyBox, valBox) in _customFieldRows)
        {
            var key = keyBox.Text?.Trim();
            var value = valBox.Text?.Trim();

            // A row with both parts blank is ignored, but a value without a name is an error.
            if (string.IsNullOrEmpty(key) && string.IsNullOrEmpty(value))
                continue;

            if (string.IsNullOrEmpty(key))
            {
                ShowError("Ju lutem plotësoni emrin e fushës shtesë.");
                SaveButton.IsEnabled = true;
                return;
            }

            if (!seen.Add(key))
            {
                ShowError($"Fusha \"{key}\" është dublikatë.");
                SaveButton.IsEnabled = true;
                return;
            }

            // A null value is stored as an empty string so every entry in the dictionary is
            // non-null.
            result[key] = value ?? "";
        }

        ErrorText.IsVisible = false;

        // send the product to the server
        try
        {
            // The single product is wrapped in a list, since the endpoint takes a batch; values
            // are boxed to object for the payload's type.
            var payload = new RequestPayload<List<Dictionary<string, object>>>
            (
                new List<Dictionary<string, object>>
                {
                    result.ToDictionary(kv => kv.Key, kv => (object)kv.Value)
                }
            );

            // Passed as a factory so each invocation yields a fresh HttpRequestMessage; HttpClient
            // cannot send the same message instance twice.
            var response = await Session.FetchWithAuthAsync(() =>
                new HttpRequestMessage(HttpMethod.Post, "api/products")
                {
                    Content = JsonContent.Create(payload)
                }
            );

            // On every failure the dialog stays open and the task stays pending; the finally block
            // still re-enables Save after these returns.
            if (!response.IsSuccessStatusCode)
            {
                if (response.StatusCode == HttpStatusCode.Conflict)
                {
                    ShowError("Kodi ose barkodi ekziston tashmë. Provoni përsëri.");
                    return;
                }

                // The body is trimmed of whitespace and then of quotes, so a JSON string such as
                // "missing-cols" in quotes matches the bare case label.
                var errorCode = (await response.Content.ReadAsStringAsync()).Trim().Trim('"');
                var errorText = errorCode switch
                {
                    "missing-cols"     => $"Ju mungojnë një apo më shumë kolona të detyrueshme",
                    "invalid-values"   => "Një apo më shumë vlera janë jo valide (p.sh. Sasia, TVSH)",
                    "batch-too-large" => "Nuk lejohet të shtohen më shumë se 50 produkte njëkohësisht",
                    _                  => "Diqka shkoi gabim gjatë shtimit të produktit"
                };

                _mainWindow._notificationManager.Show(new Notification
                {
                    Title = "Gabim",
                    Message = errorText,
                    Type = NotificationType.Error,
                    Expiration = TimeSpan.FromSeconds(10)
                });
                // Only unknown error codes fall through to the generic text, so only those
                // responses have their body logged.
                if (errorText.StartsWith("Diqka shkoi gabim"))
                {
                    var bodyText = await response.Content.ReadAsStringAsync();
                    Logger.HttpError(HttpMethod.Post.ToString(), "api/products", response.StatusCode.ToString(), bodyText);
                }

                return;
            }

            var body = await response.Content.ReadFromJsonAsync<PostProductsResult>();
            // A success status with zero inserted items means the server skipped the product, so
            // the first skipped entry explains why; a null body is treated as success.
            if (body != null && body.Inserted == 0)
            {
                ShowError(BuildDuplicateMessage(body.SkippedItems?.FirstOrDefault()));
                return;
            }

            _mainWindow._notificationManager.Show(new Notification
            {
                Title = "Sukses",
                Message = "Produkti u shtua me sukses.",
                Type = NotificationType.Success,
                Expiration = TimeSpan.FromSeconds(8)
            });

            IsVisible = false;
            // Hands the validated dictionary, including custom fields, back to the ShowAsync
            // caller.
            _tcs?.TrySetResult(result);
        }
        catch (HttpRequestException)
        {
            _mainWindow._notificationManager.Show(new Notification
            {
                Title = "Gabim",
                Message = "Nuk ka lidhje me internetin",
                Type = NotificationType.Error,
                Expiration = TimeSpan.FromSeconds(8)
            });
        }
        catch (System.Exception err)
        {
            _mainWindow._notificationManager.Show(new Notification
            {
                Title = "Gabim",
                Message = "Diqka shkoi gabim.",
                Type = NotificationType.Error,
                Expiration = TimeSpan.FromSeconds(8)
            });
            Logger.Error(err.Message);
        }
        finally
        {
            SaveButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Shapes of the server's reply to the post; only Inserted and the first skipped item's Code,
    /// Barcode and Fields are read here.
    /// </summary>
    private sealed record SkippedProduct(
        string Code,
        string Barcode,
        string Reason,
        List<string>? Fields
    );

    private sealed record PostProductsResult(
        int Inserted,
        int Skipped,
        List<SkippedProduct>? SkippedItems
    );

    private static string BuildDuplicateMessage(SkippedProduct? item)
    {
        // A null item also yields an empty list, so the item! dereferences below are reached only
        // when item is non-null. For example, Fields ["code", "barcode"] gives the combined
        // message, ["barcode"] gives the barcode-only one, and null gives the generic one.
        var fields = item?.Fields ?? new();
        var codeDup    = fields.Contains("code");
        var barcodeDup = fields.Contains("barcode");

        if (codeDup && barcodeDup)
            return $"Kodi \"{item!.Code}\" dhe barkodi \"{item.Barcode}\" ekzistojnë tashmë.";
        if (codeDup)
            return $"Kodi \"{item!.Code}\" ekziston tashmë.";
        if (barcodeDup)
            return $"Barkodi \"{item!.Barcode}\" ekziston tashmë.";

        return "Ky produkt ekziston tashmë.";
    }

    private bool RequireText(string label, string? value, Dictionary<string, string> result)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            ShowError($"Fusha \"{label}\" është e detyrueshme.");
            return false;
        }

        // The label doubles as the result key, so fixed fields are sent under their column names
        // with trimmed values.
        result[label] = value.Trim();
        return true;
    }

    private bool RequireNumber(string label, string? value, Dictionary<string, string> result)
    {
        // Invariant culture with NumberStyles.Float accepts "12.5" or "1e3" but rejects "12,5" and
        // thousands separators; the trimmed original text is stored, not the parsed decimal.
        if (string.IsNullOrWhiteSpace(value) ||
            !decimal.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out _))
        {
            ShowError($"Fusha \"{label}\" duhet të jetë një numër i vlefshëm (Përdoni '.' në vend të ',').");
            return false;
        }

        result[label] = value.Trim();
        return true;
    }

    private bool RequireSelection(string label, ComboBox combo, Dictionary<string, string> result)
    {
        var selected = combo.SelectedItem as string;
        // A non-string or missing selection becomes null through the cast and fails here as well.
        if (selected == null || string.IsNullOrWhiteSpace(selected))
        {
            ShowError($"Ju lutem zgjidhni një vlerë për \"{label}\".");
            return false;
        }

        result[label] = selected;
        return true;
    }

    private void ShowError(string message)
    {
        ErrorText.Text = message;
        ErrorText.IsVisible = true;
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        // Enter to save
        if (e.Key == Key.Enter && SaveButton.IsEnabled)
        {
            // Enter runs the same validation and send as the Save button, and like it not while
            // a save is under way.
            OnSaveClick(this, new RoutedEventArgs());
        }

        // Enter is not marked handled, so the base handler and parent controls still see the key.
        base.OnKeyDown(e);
    }
}
