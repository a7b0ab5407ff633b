/*
 * Commands for the products grid, bound from the view: bulk and single delete, bulk edit, create,
 * edit, refresh, a spreadsheet unit import and a price-spreadsheet upload. Bulk commands act on
 * the rows of VisibleProducts whose IsSelected is set, and DeleteButtonEnabled gates both bulk
 * delete and bulk update. Around API work, Loading (or IsUploading for the price upload) is raised
 * and then cleared. API errors are shown in a message box rather than rethrown. Most commands end
 * by calling LoadAsync so the grid matches the server.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using SyreLia.Api;

namespace SyreLia.ViewModels;

public partial class ProductsViewModel : ObservableObject
{
    private readonly IApiService _api;
    private readonly IDialogService _dialog;
    private readonly IDialogHostService _dialogHost;
    /// <summary>
    /// Container used to resolve the unit-of-work service for the new-product dialog and passed on
    /// to the edit dialog.
    /// </summary>
    private readonly IServiceProvider _sp;

    public ProductsViewModel (
        IApiService api,
        IDialogService dialog,
        IDialogHostService dialogHost,
        IServiceProvider sp
    )
    {
        _api = api;
        _dialog = dialog;
        _dialogHost = dialogHost;
        _sp = sp;
    }

    [ObservableProperty]
    private string searchQuery = "";

    [ObservableProperty]
    private bool loading;

    [ObservableProperty]
    private ObservableCollection<string> columns = [];

    [ObservableProperty]
    private ObservableCollection<ProductRowDisplay> visibleProducts = [];

    [ObservableProperty]
    private bool isUploading;

    /// <summary>
    /// Text shown until an upload reports progress; it is then replaced by "i/total" counts or
    /// status messages.
    /// </summary>
    [ObservableProperty]
    private string? uploadProgress = "0/300";


    /// <summary>
    /// CanExecute calls DeleteButtonEnabled, which rescans VisibleProducts for checked rows each
    /// time it is asked.
    /// </summary>
    [RelayCommand(CanExecute = nameof(DeleteButtonEnabled))]
    private async Task DeleteSelectedProducts ()
    {
        var selected = GetSelectedProducts();

        if (selected.Count == 0)
        {
            // no debería pasar, pero por si acaso
            return;
        }

        var result = await _dialog.MessageBoxAsync(
            $"Está seguro que desea eliminar ({selected.Count}) productos?",
            Constants.Constants.AppName,
            MsBox.Avalonia.Enums.ButtonEnum.YesNo);

        if (result != MsBox.Avalonia.Enums.ButtonResult.Yes)
        {
            return;
        }

        Loading = true;
        try
        {
            // Products are deleted one request at a time, so if one throws, the earlier deletes
            // stay done and the reload below is skipped.
            foreach (var product in selected)
            {
                await _api.DeleteProductAsync(product.Id);
            }

            await LoadAsync();
        } catch (Exception ex)
        {
            await _dialog.MessageBoxAsync(ex.Message, Constants.Constants.AppName,
                MsBox.Avalonia.Enums.ButtonEnum.Ok);
        } finally
        {
            Loading = false;
        }
    }

    /// <summary>
    /// True when at least one visible row is checked; it also gates UpdateSelectedProducts.
    /// </summary>
    public bool DeleteButtonEnabled => OnlySelectedProducts ();
    
    private List<ProductRowDisplay> GetSelectedProducts ()
    {
        return VisibleProducts
            .Where(p => p.IsSelected)
            .ToList();
    }

    private bool OnlySelectedProducts ()
    {
        var selected = GetSelectedProducts();

        return selected.Count > 0;
    }

    [RelayCommand]
    private async Task Refresh ()
    {
        await LoadAsync();
    }

    [RelayCommand]
    private async Task SelectAndUploadSpreadsheet ()
    {
        var imported = await SpreadsheetImporter.TrySelectAndImportUnitAsync();
        if (imported) {
            await LoadAsync();
        }
    }

    [RelayCommand]
    private async Task SelectAndUploadPrices ()
    {
        var onlyDiscount = false;
        (bool, bool) result = (false, onlyDiscount);

        // The import runs on the UI thread at Background priority and returns (imported,
        // onlyDiscount). The second value is passed to UpdateUnitPricesAsync later.
        result = await Dispatcher.UIThread.InvokeAsync(
            () => SpreadsheetImporter.TryImportSelectedUnitPrices(),
            DispatcherPriority.Background);
        
        var imported = result.Item1;
        onlyDiscount = result.Item2;
        
        
        if (imported)
        {
            VisibleProducts.Clear();
            UploadProgress = $"0/{VisibleProducts.Count}";
            Columns.Clear();

            IsUploading = true;
            
            // Each report sets the label to "i/total", so a report of (12, 300) shows "12/300".
            SpreadsheetImporter.LastSelectedBillUnit.Progress = new Progress<(int i, int total)>(p => {
                UploadProgress = $"{p.i}/{p.total}";
            });
            
            try
            {
                await SpreadsheetImporter.UploadPendingExportsAsync(SpreadsheetImporter.LastSelectedBillUnit);
                UploadProgress = $"Actualizando los precios en la unidad contable ";
                // Prices are updated only after the upload finishes without throwing; an exception
                // in either step skips the rest of the try block.
                await _api.UpdateUnitPricesAsync(SpreadsheetImporter.LastSelectedBillUnit,
                    onlyDiscount);
                UploadProgress = $"Precios actualizados ";
            } catch (Exception ex)
            {
                await _dialog.MessageBoxAsync(ex.Message, Constants.Constants.AppName,
                    MsBox.Avalonia.Enums.ButtonEnum.Ok);
            }
            
            // A failure in the upload or price update is shown above; either way IsUploading is
            // cleared and the grid reloaded.
            IsUploading = false;
            
            await LoadAsync();
        }
    }
    [RelayCommand]
    private async Task ShowNewProductForm()
    {
        // The new-product dialog gets an IUnitOfWorkService from the container. The grid reloads
        // whether or not a product was created.
        await _dialogHost.ShowAsync<CreateProductViewModel>(
            "Nuevo producto", aggregateService: _sp.GetRequiredService<IUnitOfWorkService>());
        
        await LoadAsync();
    }
    
    [RelayCommand(CanExecute = nameof(DeleteButtonEnabled))]
    private async void UpdateSelectedProducts(ProductRowDisplay? product)
    {
        var selected = GetSelectedProducts();

        if (selected.Count == 0)
        {
            return;
        }
        
        var vm = new EditProductViewModel();
        _ = await _dialogHost.ShowAsync(vm);
        
        // Nothing is saved unless the dialog leaves Products set and at least one of Update or
        // UpdatePrice has a value.
        if (vm.Products is not null)
        {
            if(!vm.Update.HasValue && !vm.UpdatePrice.HasValue)
                return;
            
            Loading = true;
            try
            {
                if(vm.Update.HasValue)
                    foreach (var selectedProduct in selected)
                    {
                        // Update.Value is written into each selected model's Active flag, and each
                        // product is saved in its own request.
                        selectedProduct.Model.Active = vm.Update.Value;
                        await _api.UpdateProductAsync(selectedProduct.Model);
                    }
            
                if(vm.UpdatePrice.HasValue)
                    await _api.RecomputePricesByIdsAsync(selected.Select(p => p.Id));
            

                await LoadAsync();
            } catch (Exception ex)
            {
                await _dialog.MessageBoxAsync(ex.Message, Constants.Constants.AppName,
                    MsBox.Avalonia.Enums.ButtonEnum.Ok);
                // Rows whose save failed were already changed in place; the reload shows the
                // server's state.
                await LoadAsync();
            } finally
            {
                Loading = false;
            }
            
        }
    }

    [RelayCommand]
    private async Task DeleteProduct(ProductRowDisplay product)
    {
        if (product is null) {
            return;
        }

        var result = await _dialog.MessageBoxAsync(
            $"Está seguro que desea eliminar el producto \"{product.DisplayName}\"?",
            Constants.Constants.AppName,
            MsBox.Avalonia.Enums.ButtonEnum.YesNo);

        if (result != MsBox.Avalonia.Enums.ButtonResult.Yes) {
            return;
        }

        Loading = true;
        try {
            await _api.DeleteProductAsync(product.Id);

            // The row is removed locally at once. LoadInnerAsync is not awaited, so the success
            // message shows without waiting for the refresh.
            VisibleProducts.Remove(product);
            LoadInnerAsync();
            
            await _dialog.MessageBoxAsync(
                $"Producto eliminado correctamente",
                Constants.Constants.AppName,
                MsBox.Avalonia.Enums.ButtonEnum.Ok);
        } catch (Exception ex) {
            await _dialog.MessageBoxAsync(
                ex.Message,
                Constants.Constants.AppName,
                MsBox.Avalonia.Enums.ButtonEnum.Ok);
        } finally {
            Loading = false;
        }
    }
    [RelayCommand]
    private async Task EditProduct(ProductRowDisplay product)
    {
        if (product is null) {
            return;
        }

        // The edit dialog receives the row's model object and the service provider; the grid
        // reloads after the dialog closes.
        await _dialogHost.ShowAsync<UpdateProductViewModel>(
            "Editar producto",  sp: _sp, model: product.Model);
        
        await LoadAsync();
    }
}
