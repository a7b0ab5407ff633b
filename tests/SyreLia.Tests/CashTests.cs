/*
 * Tests the point-of-sale cash flow: a deposit refused before the day opens, then an opening,
 * deposits, withdrawals and a refused oversized withdrawal. It also checks the balance after a
 * cash sale, closing the shift behind a password check, and the bills list's paging, export
 * filter, search and delete with stock given back. Each test signs up through Pos, creates a unit
 * and products, and opens the POS window. It then clicks labelled buttons and awaits
 * TestApp.WaitFor until the UI or view model reaches the expected state. OpenCashWindow opens the
 * cash actions window and returns its view model once the summary has loaded.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using CommunityToolkit.Mvvm.Input;
using SyreLia.Enums;
using SyreLia.Models;
using SyreLia.Services;
using SyreLia.ViewModels;
using SyreLia.Views;

namespace SyreLia.Tests;

/// <summary>Issue 16 (the POS bills list, cash actions, closing the shift) and the cash tests of issue 4.</summary>
public class CashTests
{
    [AvaloniaFact]
    public async Task Open_deposit_withdraw_and_a_cash_sale_give_the_balance_the_cash_window_shows()
    {
        var s = await Pos.SignUpAsync();
        var shop = await Pos.Unit(s, "Qendra");
        await Pos.Products(s, ("A1", "15.00", "Cope"));
        await Pos.SignInEmployee(s, shop);
        var (w, vm) = await Pos.OpenAsync();

        var cash = await OpenCashWindow(w);
        // Post sets the amount and note just before each command, since the commands read them
        // from the view model.
        async Task Post(IAsyncRelayCommand command, string amount)
        {
            cash.AmountText = amount;
            cash.Note = "Shënim";
            await command.ExecuteAsync(null);
        }
        await Post(cash.DepositCommand, "20");
        // A deposit before the day is opened is refused with an error.
        Assert.Equal("Dita nuk është çelur. Çelni ditën fillimisht.", cash.Error);
        await Post(cash.OpenDayCommand, "100");
        await Post(cash.DepositCommand, "20");
        await Post(cash.WithdrawCommand, "30");
        // 500 is more than the balance of 90 (100 + 20 − 30), so it is refused and the balance
        // stays 90.
        await Post(cash.WithdrawCommand, "500");
        Assert.Equal("Nuk ka mjaftueshëm para në arkë", cash.Error);
        Assert.Equal(90m, cash.Summary!.Balance);
        // The window is closed so that the next OpenCashWindow finds a single owned
        // CashActionsWindow.
        w.OwnedWindows.OfType<CashActionsWindow>().Single().Close();

        await Pos.Add(vm, "A1");
        // One A1 at 15.00 paid in cash.
        Assert.True(await vm.CompleteBillAsync(PaymentType.Cash));
        cash = await OpenCashWindow(w);
        // The device total is the earlier 90 plus the 15 cash sale, 105, formatted with two
        // decimals in the current culture.
        Assert.Equal($"Totali në pajisje: {105m:0.00} €", cash.DeviceTotalText);
        Assert.Equal(15m, cash.Summary!.CashSales);
    }

    [AvaloniaFact]
    public async Task Closing_the_shift_asks_the_password_then_hands_over_the_balance_and_zeroes_the_register()
    {
        var s = await Pos.SignUpAsync();
        var shop = await Pos.Unit(s, "Qendra");
        await Pos.SignInEmployee(s, shop);
        var (w, vm) = await Pos.OpenAsync();
        // A separate register view model opens the day and later reads the register's state, apart
        // from the POS window.
        var cash = new CashRegisterViewModel(s, vm.EmployeeId!.Value, shop);
        await cash.LoadAsync();
        cash.AmountText = "105";
        await cash.OpenDayCommand.ExecuteAsync(null);

        // Clicking the close-shift button first opens the password dialog; nothing is closed until
        // the password passes.
        Pos.Click(w, "Mbyll turnin");
        var verify = w.VerifyPasswordDialog;
        await TestApp.WaitFor(() => verify.IsVisible);
        verify.PasswordBox.Text = "wrong";
        Pos.Click(verify.VerifyButton);
        await TestApp.WaitFor(() => verify.ErrorText.IsVisible);
        Assert.Equal("Fjalëkalimi është i pasaktë.", verify.ErrorText.Text);
        // After the wrong password the day is still open.
        await cash.LoadAsync();
        Assert.True(cash.IsDayOpen);

        verify.PasswordBox.Text = "besa1234";
        Pos.Click(verify.VerifyButton);
        // The notice reports the 105 that was in the register, and afterwards the day is closed
        // with a balance of 0.
        await TestApp.WaitFor(() => Pos.Notices(w).Any(m => m.StartsWith("Arka u vendos")));
        Assert.Contains($"Në arkë kishte {105m:0.00} €.", Pos.Notices(w).Single(m => m.StartsWith("Arka u vendos")));
        await cash.LoadAsync();
        Assert.False(cash.IsDayOpen);
        Assert.Equal(0m, cash.Summary!.Balance);
    }

    [AvaloniaFact]
    public async Task The_bills_list_pages_filters_exports_and_deletes_a_bill_giving_back_its_stock()
    {
        var s = await Pos.SignUpAsync();
        var shop = await Pos.Unit(s, "Qendra");
        await Pos.Products(s, ("A1", "1.00", "Cope"));
        // A stock of 100 less 51 sold leaves 49, and deleting one bill brings it back to 50.
        await Pos.Stock(s, shop, ("A1", 100));
        var (w, vm) = await Pos.OpenAsync();
        for (var i = 0; i < 51; i++)
        {
            await Pos.Add(vm, "A1");
            Assert.True(await vm.CompleteBillAsync(PaymentType.Card, unitId: shop));
        }

        // "list" switches the invoice panel to the bills list, which starts loading its first page
        // of fifty.
        vm.SelectInvoiceCommand.Execute("list");
        Assert.True(vm.IsListView);
        await TestApp.WaitFor(() => !vm.BillsLoading && vm.Bills.Count == 50);
        await vm.LoadBillsAsync(); // what scrolling to the end of the list does
        Assert.Equal(51, vm.Bills.Count);
        // BillsTotal is 51 bills × 1.00.
        Assert.Equal(51.0, vm.BillsTotal);

        // A row's buttons exist once the list has laid the row out.
        Task RowShown(object row) => TestApp.WaitFor(() => w.GetLogicalDescendants().OfType<Button>().Any(b => b.DataContext == row));
        // This first bill is the one exported, filtered for, searched for and finally deleted.
        var bill = vm.Bills[0];
        // The export files present beforehand are kept so that exactly one new file can be picked
        // out.
        var before = Pos.Exports();
        await RowShown(bill);
        Pos.Click(w, "Eksporto", bill);
        await TestApp.WaitFor(() => bill.ExportedToSpreadSheet && !bill.IsExporting);
        Assert.Single(Pos.Exports().Except(before));
        vm.RefreshBillsCommand.Execute(null); // the filter is picked while this reload runs
        // Choosing the exported filter reloads the list, leaving only the bill just exported.
        vm.BillExportFilter = "Të eksportuara";
        await TestApp.WaitFor(() => !vm.BillsLoading && vm.Bills is [{ } only] && only.Id == bill.Id);
        // The all filter brings back the first page of fifty.
        vm.BillExportFilter = "Të gjitha";
        await TestApp.WaitFor(() => !vm.BillsLoading && vm.Bills.Count == 50);
        // Searching by the bill's id finds it alone.
        vm.BillSearch = bill.Id.ToString();
        await TestApp.WaitFor(() => !vm.BillsLoading && vm.Bills is [{ } found] && found.Id == bill.Id);

        await RowShown(vm.Bills[0]);
        // Delete asks for confirmation before acting.
        Pos.Click(w, "Fshij", vm.Bills[0]);
        await TestApp.WaitFor(() => w.ConfirmDialog.IsVisible);
        Pos.Click(w.ConfirmDialog.ConfirmButton);
        await TestApp.WaitFor(() => vm.Bills.Count == 0);
        Assert.Equal(50m, await Pos.StockOf(s, "A1", shop));
    }

    /// <summary>Clicks "Veprime në arkë" and returns the loaded view model of the window it opens.</summary>
    static async Task<CashRegisterViewModel> OpenCashWindow(POSWindow w)
    {
        // The window loads its summary after it opens, so the returned view model is ready only
        // once Summary is set.
        Pos.Click(w, "Veprime në arkë");
        await TestApp.WaitFor(() => w.OwnedWindows.OfType<CashActionsWindow>().Any());
        var cash = (CashRegisterViewModel)w.OwnedWindows.OfType<CashActionsWindow>().Single().DataContext!;
        await TestApp.WaitFor(() => cash.Summary is not null);
        return cash;
    }
}
