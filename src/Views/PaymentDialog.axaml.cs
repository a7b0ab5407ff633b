/*
 * Drives a checkout dialog that collects a payment type, an optional discount and tendered
 * amounts, then hands a PaymentDialogResult back to an awaiting caller. ShowAsync resets the
 * inputs, makes the control visible and returns a task that Close completes, through Confirm with
 * a result or through Cancel or Escape with null. Every input change goes through Recalculate,
 * which first applies the discount to get the final total and then checks the panel for the
 * selected type. That panel check sets the change text, the error text and whether Confirm is
 * enabled.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using SyreLia.Enums;
using SyreLia.Services;
using Avalonia.Threading;

namespace SyreLia.Views
{
    public partial class PaymentDialog : UserControl
    {
        /// <summary>
        /// Pending result for the current ShowAsync call; null while the dialog is closed, so a
        /// stray Close does nothing.
        /// </summary>
        private TaskCompletionSource<PaymentDialogResult?>? _tcs;
        /// <summary>
        /// Total before discount, rounded to two decimals when the dialog opens; all discount and
        /// change math starts from it.
        /// </summary>
        private double _subtotal;
        private decimal _discount;
        /// <summary>
        /// Subtotal minus the validated discount, rounded to two decimals; cash and combined checks
        /// compare against this value.
        /// </summary>
        private double _finalTotal;
        /// <summary>
        /// Index order matters: index 0 means no discount, 1 is a percentage capped at 100, and 2
        /// is a fixed amount capped at the subtotal, as TryGetDiscount reads them.
        /// </summary>
        private static readonly string[] DiscountModes = { "Pa zbritje", "Zbritje me %", "Zbritje me Nr." };

        public PaymentDialog()
        {
            InitializeComponent();
            // Each enum value becomes an item whose Tag holds the value itself, which SelectedType
            // later reads back.
            foreach (PaymentType t in Enum.GetValues<PaymentType>())
            {
                PaymentCombo.Items.Add(new ComboBoxItem
                {
                    Content = LabelService.GetPaymentType(t),
                    Tag = t
                });
            }
            foreach (var mode in DiscountModes)
            {
                DiscountCombo.Items.Add(mode);
            }
        }

        private PaymentType SelectedType => (PaymentType)((ComboBoxItem)PaymentCombo.SelectedItem!).Tag!;
        private bool IsCash => PaymentCombo.SelectedItem != null && SelectedType == PaymentType.Cash;
        private bool IsCombined => PaymentCombo.SelectedItem != null && SelectedType == PaymentType.Combined;

        public Task<PaymentDialogResult?> ShowAsync(double total)
        {
            // Završi eventualni prethodni dijalog null-om (npr. dvostruki klik) prije pisanja novog tcs-a.
            _tcs?.TrySetResult(null);
            // Rounding before any display keeps a long double total from showing one value while
            // checking against another.
            _subtotal = Math.Round(total, 2);
            AmountBox.Text = string.Empty;
            DiscountBox.Text = string.Empty;
            DiscountCombo.SelectedIndex = 0;
            AmountBox.Text = string.Empty;
            CashPartBox.Text = string.Empty;
            CardPartBox.Text = string.Empty;
            DiscountBox.Text = string.Empty;
            // Cash is preselected when present; otherwise the first item is used.
            PaymentCombo.SelectedItem = PaymentCombo.Items.OfType<ComboBoxItem>()
                    .FirstOrDefault(i => (PaymentType)i.Tag! == PaymentType.Cash) ??
                                        PaymentCombo.Items[0];
            // Panels and buttons must match the preselected type before the dialog becomes
            // visible.
            ApplyMode();
            _tcs = new TaskCompletionSource<PaymentDialogResult?>();
            IsVisible = true;
            // Focus is posted at Loaded priority so it runs after the visibility change has been
            // processed; focusing the hidden control directly could have no effect.
            Dispatcher.UIThread.Post(() =>
            {
                if (IsCash)
                {
                    AmountBox.Focus();
                }
                else if (IsCombined)
                {
                    CashPartBox.Focus();
                }
                else
                {
                    Focus();
                }
            }, DispatcherPriority.Loaded);
            return _tcs.Task;
        }

        private void Close(PaymentDialogResult? result)
        {
            IsVisible = false;
            // TrySetResult cannot throw if the task is already completed, and clearing the field
            // means a later ShowAsync does not complete this task again.
            _tcs?.TrySetResult(result);
            _tcs = null;
        }

        private void OnPaymentTypeChanged(object? sender, SelectionChangedEventArgs e)
        {
            // Selection can change while InitializeComponent is still building the tree; until the
            // panels exist there is nothing to update.
            if (CashPanel == null) return;
            ApplyMode();
            if (IsCash)
            {
                AmountBox.Focus();
            }
            else if (IsCombined)
            {
                CashPartBox.Focus();
            }
        }

        private void ApplyMode()
        {
            CashPanel.IsVisible = IsCash;
            CombinedPanel.IsVisible = IsCombined;
            Recalculate();
        }

        private void OnAmountChanged(object? sender, TextChangedEventArgs e) => Recalculate();

        private bool TryGetAmount(out double amount) =>
            double.TryParse((AmountBox.Text ?? string.Empty).Trim().Replace(',', '.'),
                NumberStyles.Float, CultureInfo.InvariantCulture, out amount) && amount >= 0;

        private void Recalculate()
        {
            // Text and selection events may fire before these named controls are assigned, so the
            // method does nothing until they exist.
            if (ChangeText == null || CombinedChangeText == null || ConfirmButton == null || DiscountBox == null) return;
            // An invalid discount blocks confirmation whatever the payment type, and the total
            // falls back to the undiscounted subtotal.
            if (!TryGetDiscount(out decimal discount, out string? discountError))
            {
                _discount = 0;
                _finalTotal = _subtotal;
                TotalText.Text = $"{_finalTotal:0.00} €";
                DiscountSummary.IsVisible = false;
                DiscountError.Text = discountError;
                DiscountError.IsVisible = true;
                ChangeText.Text = "0.00 €";
                CombinedChangeText.Text = "0.00 €";
                ConfirmButton.IsEnabled = false;
                return;
            }
            DiscountError.IsVisible = false;
            _discount = discount;
            // Example: subtotal 45.50 with a 10% discount gives 4.55, so the final total is 40.95.
            _finalTotal = Math.Round(_subtotal - (double)discount, 2);
            TotalText.Text = $"{_finalTotal:0.00} €";
            SubtotalText.Text = $"{_subtotal:0.00} €";
            DiscountAmountText.Text = $"-{discount:0.00} €";
            DiscountSummary.IsVisible = discount > 0;
            if (IsCombined)
            {
                RecalculateCombined();
                return;
            }
            // Payment types other than cash and combined need no amount, so Confirm is enabled
            // once the discount is valid.
            if (!IsCash)
            {
                ConfirmButton.IsEnabled = true;
                return;
            }
            // An empty or negative amount fails parsing here; Confirm is disabled without an error
            // message.
            if (!TryGetAmount(out double amount))
            {
                ChangeText.Text = "0.00 €";
                AmountError.IsVisible = false;
                ConfirmButton.IsEnabled = false;
                return;
            }
            // Example: final total 40.95 and 50 tendered gives change 9.05; with 40 tendered,
            // change is -0.95 and the shortfall is shown.
            double change = Math.Round(amount - _finalTotal, 2);
            if (change < 0)
            {
                ChangeText.Text = "0.00 €";
                AmountError.Text = $"Mungojnë edhe {-change:0.00} €";
                AmountError.IsVisible = true;
                ConfirmButton.IsEnabled = false;
                return;
            }
            ChangeText.Text = $"{change:0.00} €";
            AmountError.IsVisible = false;
            ConfirmButton.IsEnabled = true;
        }

        private void OnAmountKeyDown(object? sender, KeyEventArgs e)
        {
            // Enter confirms only when Recalculate has enabled the button, matching a click.
            if (e.Key == Key.Enter && ConfirmButton.IsEnabled)
            {
                OnConfirmClick(sender, e);
                e.Handled = true;
            }
        }

        private void OnDialogKeyDown(object? sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                Close(null);
                e.Handled = true;
            }
        }

        private void OnCancelClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => Close(null);

        private void OnConfirmClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            // Key handlers call this directly, so the enabled check is repeated here rather than
            // relying on the button.
            if (!ConfirmButton.IsEnabled) return;
            double? change = null;
            double? cashPaid = null;
            double? cardPaid = null;
            // Amounts are parsed again because only the validated state is known, not the values;
            // change stays null for types other than cash and combined.
            if (IsCash && TryGetAmount(out double amount))
            {
                change = Math.Round(amount - _finalTotal, 2);
            }
            else if (IsCombined &&
                     TryParsePart(CashPartBox, out double cash) && TryParsePart(CardPartBox, out double card))
            {
                cashPaid = Math.Round(cash, 2);
                cardPaid = Math.Round(card, 2);
                change = Math.Round(cashPaid.Value + cardPaid.Value - _finalTotal, 2);
            }
            Close(new PaymentDialogResult(SelectedType, change, _discount, cashPaid, cardPaid));
        }

        private void OnDiscountModeChanged(object? sender, SelectionChangedEventArgs e)
        {
            if (DiscountBox == null) return;
            int mode = DiscountCombo.SelectedIndex;
            // Clearing the text fires OnDiscountChanged, so a value typed for the previous mode is
            // never reused with the new one.
            DiscountBox.Text = string.Empty;
            DiscountBox.IsVisible = mode > 0;
            DiscountBox.PlaceholderText = mode == 1 ? "0 - 100" : "0.00";
            Recalculate();
            if (mode > 0)
            {
                DiscountBox.Focus();
            }
        }

        private void OnDiscountChanged(object? sender, TextChangedEventArgs e) => Recalculate();

        private void OnDiscountKeyDown(object? sender, KeyEventArgs e)
        {
            if (e.Key != Key.Enter) return;
            // Enter moves on to the next field to fill in; it confirms straight away only for
            // types that need no amount.
            if (IsCash)
            {
                AmountBox.Focus();
            }
            else if (IsCombined)
            {
                CashPartBox.Focus();
            }
            else if (ConfirmButton.IsEnabled)
            {
                OnConfirmClick(sender, e);
            }
            e.Handled = true;
        }

        private bool TryGetDiscount(out decimal discount, out string? error)
        {
            discount = 0;
            error = null;
            int mode = DiscountCombo.SelectedIndex;
            // Mode 0, or no selection, always means no discount.
            if (mode <= 0) return true;
            string raw = (DiscountBox.Text ?? string.Empty).Trim().Replace(',', '.');
            // An empty box is a valid zero discount, so switching modes without typing never
            // blocks Confirm.
            if (raw.Length == 0) return true;
            if (!decimal.TryParse(raw, NumberStyles.Number, CultureInfo.InvariantCulture, out decimal value) || value < 0)
            {
                error = "Zbritja nuk është valide";
                return false;
            }
            // Discount math is done in decimal so percentages round exactly to cents.
            decimal total = (decimal)_subtotal;
            if (mode == 1)
            {
                if (value > 100)
                {
                    error = "Përqindja duhet të jetë mes 0 dhe 100";
                    return false;
                }
                // Example: total 19.99 at 15% gives 2.9985, rounded to 3.00.
                discount = Math.Round(total * value / 100m, 2);
                return true;
            }
            if (value > total)
            {
                error = "Zbritja nuk mund të jetë më e madhe se totali";
                return false;
            }
            // A fixed discount such as 3.456 is stored as 3.46.
            discount = Math.Round(value, 2);
            return true;
        }

        private static bool TryParsePart(TextBox box, out double amount)
        {
            amount = 0;
            string raw = (box.Text ?? string.Empty).Trim().Replace(',', '.');
            // An empty part counts as zero, so a combined payment may be paid entirely by card or
            // entirely in cash.
            if (raw.Length == 0) return true;
            // Infinity passes TryParse, so IsFinite keeps it out of the totals.
            return double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out amount) &&
                   double.IsFinite(amount) && amount >= 0;
        }

        private void RecalculateCombined()
        {
            bool hasCash = TryParsePart(CashPartBox, out double cash);
            bool hasCard = TryParsePart(CardPartBox, out double card);
            if (!hasCash || !hasCard)
            {
                CombinedChangeText.Text = "0.00 €";
                CombinedError.Text = "Shuma nuk është valide";
                CombinedError.IsVisible = true;
                ConfirmButton.IsEnabled = false;
                return;
            }
            cash = Math.Round(cash, 2);
            card = Math.Round(card, 2);
            // Only the cash part can produce change; the card part alone may not exceed the total.
            if (card > _finalTotal)
            {
                CombinedChangeText.Text = "0.00 €";
                CombinedError.Text = "Shuma me kartë nuk mund të jetë më e madhe se totali";
                CombinedError.IsVisible = true;
                ConfirmButton.IsEnabled = false;
                return;
            }
            // Example: total 20.00, card 15.00, cash 10.00 gives change 5.00; with cash 3.00 the
            // shortfall of 2.00 is shown.
            double change = Math.Round(cash + card - _finalTotal, 2);
            if (change < 0)
            {
                CombinedChangeText.Text = "0.00 €";
                CombinedError.Text = $"Mungojnë edhe {-change:0.00} €";
                CombinedError.IsVisible = true;
                ConfirmButton.IsEnabled = false;
                return;
            }
            CombinedChangeText.Text = $"{change:0.00} €";
            CombinedError.IsVisible = false;
            ConfirmButton.IsEnabled = true;
        }

        private void OnCombinedAmountChanged(object? sender, TextChangedEventArgs e) => Recalculate();

        private void OnCashPartKeyDown(object? sender, KeyEventArgs e)
        {
            if (e.Key != Key.Enter) return;
            // Enter moves from the cash part to the card part; it does not confirm here.
            CardPartBox.Focus();
            e.Handled = true;
        }

        private void OnCardPartKeyDown(object? sender, KeyEventArgs e)
        {
            // The card part is the last field, so Enter confirms here, but only when the split is
            // valid.
            if (e.Key != Key.Enter || !ConfirmButton.IsEnabled) return;
            OnConfirmClick(sender, e);
            e.Handled = true;
        }
    }
}
