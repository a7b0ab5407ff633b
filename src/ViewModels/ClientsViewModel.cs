/*
 * Backs the clients screen: it loads clients page by page from the API into display rows, tracks
 * ticked rows, and deletes one or many clients. LoadAsync is the single fetch path. Page holds the
 * next page to request, and Refresh, a create or an edit reset it to 1 with an empty list before
 * loading again. Deletes remove rows from the list before the request and restore a copy taken
 * beforehand if it fails. Loading is shared by loads and deletes; it blocks overlapping loads and,
 * together with the selection count, drives DeleteButtonEnabled.
 */
using System.Collections.ObjectModel;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

using Avalonia.Controls.Notifications;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SyreLia.Models;
using SyreLia.Services;
using SyreLia.Views;

namespace SyreLia.ViewModels;

public partial class ClientsViewModel : ObservableObject
{
    private readonly SessionService _session;
    private readonly MainWindow _mainWindow;

    /// <summary>
    /// Column headers, in the same order as the cells built for each row in LoadAsync; changing one
    /// list without the other misaligns the table.
    /// </summary>
    private static readonly string[] FixedColumns =
    [
        "Emri", "Kodi", "Vendi", "Qyteti", "Email", "Telefoni", "Nr. Unik", "Krijuar më",
    ];

    [ObservableProperty]
    private ObservableCollection<string> columns = new(FixedColumns);

    [ObservableProperty]
    private ObservableCollection<ClientRowDisplay> visibleClients = [];

    /// <summary>
    /// Ids of ticked rows. The collection is cleared in place and never replaced, so the
    /// CollectionChanged handler set in the constructor stays attached.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<long> selectedClientIds = [];

    [NotifyPropertyChangedFor(nameof(DeleteButtonEnabled))]
    [ObservableProperty]
    private bool loading;

    [ObservableProperty]
    private string error = string.Empty;

    /// <summary>
    /// Next page to request, starting at 1; LoadAsync advances it only after a non-empty page has
    /// been shown.
    /// </summary>
    [ObservableProperty]
    private uint page = 1;

    public bool DeleteButtonEnabled => (!Loading && SelectedClientIds.Count > 0);

    public ClientsViewModel(SessionService session, MainWindow mainWindow)
    {
        _session = session;
        _mainWindow = mainWindow;

        // Adding to or removing from the collection raises no property change for
        // DeleteButtonEnabled on its own, so each add, remove or clear re-raises it here.
        SelectedClientIds.CollectionChanged += (s, e) => OnPropertyChanged(nameof(DeleteButtonEnabled));

        // Starts the first load without awaiting it; LoadAsync catches its own errors and reports
        // them through Error.
        _ = LoadAsync();
    }

    [RelayCommand]
    public async Task Refresh()
    {
        // Page 1 with an empty list makes the next load replace rows instead of appending them.
        Page = 1;
        VisibleClients = [];
        SelectedClientIds.Clear();
        await LoadAsync();
    }

    [RelayCommand]
    public async Task LoadAsync()
    {
        // Re-entrant calls return at once, so a second trigger while a request is running is
        // dropped rather than queued; a refresh, create or edit that reset Page while a later page
        // loaded reloads page 1 once that load ends.
        if (Loading)
            return;

        // Captured so the code after the await can tell whether a refresh, create or edit reset
        // Page while this request ran.
        var page = Page;
        Loading = true;
        Error = string.Empty;

        try
        {
            var response = await _session.FetchWithAuthAsync(() =>
                new HttpRequestMessage(HttpMethod.Get, $"api/clients?page={Page}")
            );

            // NotFound is treated as having no clients: the list is emptied and Page is not
            // advanced.
            if (response.StatusCode == HttpStatusCode.NotFound)
            {
                VisibleClients = [];
                return;
            }

            if (!response.IsSuccessStatusCode)
            {
                Error = "Nuk mund të ngarkoheshin klientët.";

                string content = await response.Content.ReadAsStringAsync();
                Logger.HttpError(
                    HttpMethod.Get.ToString(),
                    $"api/clients?page={Page}",
                    response.StatusCode.ToString(),
                    content
                );
                return;
            }

            var clients = await response.Content.ReadFromJsonAsync<List<ClientDto>>();
            // Page was reset during the request, so these rows belong to an older listing and are
            // dropped; the finally block then loads page 1.
            if (Page != page)
                return;

            // An empty or null page leaves both the list and Page unchanged, so the next call asks
            // for the same page again.
            if (clients is null || clients.Count == 0)
                return;

            // Each row keeps its DTO in Source for editing. Missing optional fields show as empty
            // text, and the creation time is shown in local time as day/month/year.
            var cellDisplay = clients
                .Select(c => new ClientRowDisplay
                {
                    Id = c.Id,
                    Source = c,
                    Cells =
                    [
                        c.Name,
                        c.Code ?? "",
                        c.Country ?? "",
                        c.City ?? "",
                        c.Email ?? "",
                        c.PhoneNumber ?? "",
                        c.UniqueNumber ?? "",
                        c.CreatedAt.ToLocalTime().ToString("dd/MM/yyyy"),
                    ],
                    IsSelected = false,
                })
                .ToList();

            // Page 1 replaces the list and later pages append to it. For example, after page 1
            // loads Page is 2; the next call appends page 2's rows and sets Page to 3.
            VisibleClients =
                Page <= 1 ? [.. cellDisplay] :
                    [.. VisibleClients, .. cellDisplay];

            Page += 1;
        }
        catch (HttpRequestException)
        {
            Error = "Nuk ka lidhje me internetin";
        }
        catch (Exception ex)
        {
            Error = "Diqka shkoi gabim!";
            Logger.Error(ex.Message);
        }
        finally
        {
            Loading = false;
            // Loading is cleared before this check so the guard at the top of the method does not
            // drop the nested call.
            if (Page == 1 && page != 1)
                await LoadAsync();
        }
    }

    [RelayCommand]
    private void UpdateSelectedClients(ClientRowDisplay client)
    {
        // Meant to run after the row's checkbox has changed IsSelected. Each call adds or removes
        // one entry, so calling it twice while the row is ticked lists the id twice.
        if (client.IsSelected)
            SelectedClientIds.Add(client.Id);
        else
            SelectedClientIds.Remove(client.Id);
    }

    [RelayCommand]
    private async Task ShowNewClientForm()
    {
        // A null argument opens the dialog for a new client; a true result means a client was
        // saved, and the list reloads from page 1.
        bool didCreateClient = await _mainWindow.NewClientDialog.ShowAsync(null);

        if (didCreateClient)
        {
            Page = 1;
            VisibleClients = [];
            SelectedClientIds.Clear();

            await LoadAsync();
        }
    }

    [RelayCommand]
    private async Task EditClient(ClientRowDisplay client)
    {
        // Passing the row's Source opens the same dialog filled with that client's data.
        bool didEditClient = await _mainWindow.NewClientDialog.ShowAsync(client.Source);

        if (didEditClient)
        {
            Page = 1;
            VisibleClients = [];
            SelectedClientIds.Clear();

            await LoadAsync();
        }
    }

    [RelayCommand]
    private async Task DeleteClient(ClientRowDisplay client)
    {
        // Copy taken before the row is removed, so a failed request can put the list back as it
        // was.
        ObservableCollection<ClientRowDisplay> backup = [.. VisibleClients];
        try
        {
            Loading = true;

            // The row disappears before the server answers; the backup brings it back if the
            // request fails or throws.
            VisibleClients = [.. VisibleClients.Where(c => c.Id != client.Id)];

            // The endpoint takes a list of ids, so a single delete sends a one-element list.
            var payload = new ArgsPayload<List<long>>([client.Id]);
            var response = await _session.FetchWithAuthAsync(() =>
                new HttpRequestMessage(HttpMethod.Delete, "api/clients")
                {
                    Content = JsonContent.Create(payload),
                }
            );

            if (!response.IsSuccessStatusCode)
            {
                VisibleClients = backup;

                _mainWindow._notificationManager.Show(
                    new Notification
                    {
                        Title = "Gabim",
                        Message = "Diqka shkoi gabim gjatë fshirjes së klientit",
                        Type = NotificationType.Error,
                        Expiration = TimeSpan.FromSeconds(10),
                    }
                );

                string content = await response.Content.ReadAsStringAsync();
                Logger.HttpError(
                    HttpMethod.Delete.ToString(),
                    "api/clients",
                    response.StatusCode.ToString(),
                    content
                );

                return;
            }

            // The id leaves the selection only after a successful delete; on failure a ticked row
            // stays ticked.
            SelectedClientIds.Remove(client.Id);
            _mainWindow._notificationManager.Show(
                new Notification
                {
                    Title = "Sukses",
                    Message = "Klienti u fshi me sukses",
                    Type = NotificationType.Success,
                    Expiration = TimeSpan.FromSeconds(10),
                }
            );
        }
        catch (Exception ex)
        {
            VisibleClients = backup;
            _mainWindow._notificationManager.Show(
            new Notification
            {
                Title = "Gabim",
                Message = "Diqka shkoi gabim gjatë fshirjes së klientit",
                Type = NotificationType.Error,
                Expiration = TimeSpan.FromSeconds(10),
            }
        );
            Logger.Error(ex.Message);
        }
        finally
        {
            Loading = false;
        }
    }

    [RelayCommand]
    private async Task DeleteSelectedClients()
    {
        // Set before the confirmation dialog so the delete button stays disabled while the dialog
        // is open; a cancel clears it again.
        Loading = true;
        ObservableCollection<ClientRowDisplay> backup = [.. VisibleClients];

        string promptMessage =
            SelectedClientIds.Count == 1
            ? "A jeni te sigurt per fshirjen e 1 klienti?"
            : $"A jeni te sigurt per fshirjen e {SelectedClientIds.Count} klientëve?";
        bool isConfirmed = await _mainWindow.ConfirmDialogOverlay.ShowAsync(
            "A jeni te sigurt?",
            promptMessage
        );
        if (!isConfirmed)
        {
            Loading = false;
            return;
        }

        try
        {
            // Rows with ticked ids vanish at once; the backup restores them on failure.
            VisibleClients = [.. VisibleClients.Where(c => !SelectedClientIds.Contains(c.Id))];

            // The payload wraps the live selection collection, which stays unchanged until the
            // finally block clears it.
            var payload = new ArgsPayload<ObservableCollection<long>>(SelectedClientIds);
            var response = await _session.FetchWithAuthAsync(() =>
                new HttpRequestMessage(HttpMethod.Delete, "api/clients")
                {
                    Content = JsonContent.Create(payload),
                }
            );

            if (!response.IsSuccessStatusCode)
            {
                VisibleClients = backup;
                // The finally block clears the selection, so the restored rows are unticked too.
                foreach (var c in backup) c.IsSelected = false;

                _mainWindow._notificationManager.Show(
                    new Notification
                    {
                        Title = "Gabim",
                        Message = "Diqka shkoi gabim gjatë fshirjes së klientëve",
                        Type = NotificationType.Error,
                        Expiration = TimeSpan.FromSeconds(10),
                    }
                );

                var read = await response.Content.ReadAsStringAsync();
                Logger.HttpError(
                    HttpMethod.Delete.ToString(),
                    "api/clients",
                    response.StatusCode.ToString(),
                    read
                );

                return;
            }

            // The count is read before the finally block clears the selection, so the message
            // reports how many ids were sent.
            string message = SelectedClientIds.Count == 1 ? "U fshi 1 klient." : $"U fshinë {SelectedClientIds.Count} klientë";

            _mainWindow._notificationManager.Show(
                new Notification
                {
                    Title = "Sukses",
                    Message = message,
                    Type = NotificationType.Success,
                    Expiration = TimeSpan.FromSeconds(10),
                }
            );
        }
        catch (Exception ex)
        {
            VisibleClients = backup;
            foreach (var c in backup) c.IsSelected = false;
            _mainWindow._notificationManager.Show(
                new Notification
                {
                    Title = "Gabim",
                    Message = "Diqka shkoi gabim gjatë fshirjes së klientëve",
                    Type = NotificationType.Error,
                    Expiration = TimeSpan.FromSeconds(10),
                }
            );
            Logger.Error(ex.Message);
        }
        finally
        {
            // The selection is emptied whether the delete succeeded, failed or threw, which turns
            // DeleteButtonEnabled false.
            SelectedClientIds.Clear();
            Loading = false;
        }
    }
}
