/*
 * Runs two sign-in flows, owner by email and password and employee by business, username and
 * password. Each flow checks its inputs locally, calls SessionService, navigates on success and
 * turns failures into a message in Error. Loading drives the button text and is reset in finally
 * on every path, early returns included. Editing any input clears Error. The last business and
 * employee names are saved through SettingsStore, and the constructor restores them.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Net.Http;
using System.Threading.Tasks;
using Avalonia.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using SyreLia.Exceptions;
using SyreLia.Services;
using SyreLia.Views;

namespace SyreLia.ViewModels;

public partial class LoginViewModel : ObservableObject
{
    private readonly SessionService _session;
    private readonly INavigation _nav;
    private readonly IServiceProvider _services;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(ButtonText))]
    private bool loading;

    public string ButtonText => Loading ? "Duke u kyçur..." : "Kyçu";

    [ObservableProperty] string email = string.Empty;
    [ObservableProperty] string password = string.Empty;
    [ObservableProperty] string error = string.Empty;

    [ObservableProperty] string businessName = string.Empty;
    [ObservableProperty] string username = string.Empty;

    public LoginViewModel(SessionService session, INavigation nav, IServiceProvider services)
    {
        _session = session;
        _nav = nav;
        _services = services;

        // Fills in the employee form from the last names saved by HandleEmployeeSignIn.
        var saved = SettingsStore.Load();
        if (!string.IsNullOrWhiteSpace(saved.LastBusiness))
            BusinessName = saved.LastBusiness;
        if (!string.IsNullOrWhiteSpace(saved.LastEmployee))
            Username = saved.LastEmployee;
    }

    [RelayCommand]
    public async Task HandleSignIn()
    {
       // Set before validation, so an early return also passes through finally, which clears it.
       Loading = true;
       try
       {
            Loading = true;
           if (!new EmailAddressAttribute().IsValid(Email))
           {
               Error = "Email adresa nuk eshte valide";
               return;
           }

           // Passwords shorter than 6 characters are rejected before any network call.
           if (Password.Length < 6)
           {
               Error = "Fjalekalimi eshte gabim";
               return;
           }

           // A failure arrives as an AuthException whose Message holds a code. The switch below
           // maps these codes.
           await _session.SignIn(Email, Password);

           // The dashboard takes its view model from the container and replaces the current page
           // instead of being pushed onto the stack.
           var dashboard = new DashboardPage
           {
               DataContext = _services.GetRequiredService<MainViewModel>()
           };
            await _nav.ReplaceAsync(dashboard);

       }catch (AuthException ex) {
           // Any code not listed here falls to the generic message.
           switch (ex.Message) {
               case "invalid-email":
                   Error = "Email Adresa nuk eshte valide";
                   break;
               case "user-not-found":
                   Error = "Nuk u gjet ndonje llogari me kete email";
                   break;
               case "incorrect-password":
                   Error = "Fjalekalimi eshte gabim";
                   break;
               default:
                   Error = "Diqka shkoi gabim!";
                   break;
           } 
            
        }catch (HttpRequestException)
        {
            // Network failures get their own message. Every other exception gets the generic
            // message and is logged.
            Error = "Nuk ka lidhje me internetin";
        }catch (Exception e)
        {
            Error = "Diqka shkoi gabim!";
            Logger.Error(e.Message);
        }finally{
            Loading = false;
        }   
    }

    [RelayCommand]
    public async Task GoBack()
    {
        // Pops only when there is a page to go back to. Otherwise the command does nothing.
        if(_nav.CanGoBack)
            await _nav.PopAsync();
    }

    [RelayCommand]
    public async Task NavigateToSignUp()
    {
        var signUp = new SignUpPage
        {
            DataContext = _services.GetRequiredService<SignUpViewModel>()
        };
        await _nav.PushAsync(signUp);
    }

    [RelayCommand]
    public async Task NavigateToEmployeeLogin()
    {
        var employeeLogin = new EmployeeLoginView
        {
            DataContext = _services.GetRequiredService<LoginViewModel>()
        };
        await _nav.PushAsync(employeeLogin);
    }
    [RelayCommand]
    public async Task Submit()
    {
        // HandleSignIn does not check Loading itself, so this check stops a second sign-in from
        // starting while one is running.
        if (Loading) return;
        await HandleSignIn();
    }

    [RelayCommand]
    public async Task HandleEmployeeSignIn()
    {
        // Returns before setting Loading, so a second call cannot start while one is running.
        if (Loading) return;

        Loading = true;

        try
        {
            if (string.IsNullOrWhiteSpace(BusinessName))
            {
                Error = "Shkruani emrin e biznesit";
                return;
            }

            if (string.IsNullOrWhiteSpace(Username))
            {
                Error = "Shkruani emrin e perdoruesit";
                return;
            }

            // Only an empty password is rejected here. The 6-character minimum of the owner flow
            // does not apply.
            if (string.IsNullOrEmpty(Password))
            {
                Error = "Shkruani fjalekalimin";
                return;
            }

            // The names are saved trimmed and before the sign-in call, so they are remembered even
            // if sign-in fails.
            var saved = SettingsStore.Load();
            saved.LastBusiness = BusinessName.Trim();
            saved.LastEmployee = Username.Trim();
            SettingsStore.Save(saved);

            await _session.EmployeeSignIn(
                BusinessName.Trim(),
                Username.Trim(),
                Password
            );

            // The employee type picks the destination. Regular staff go to the POS; managers and
            // finance clerks go to the dashboard.
            switch (_session.EmployeeSession?.Type)
            {
                case EmployeeType.Regular:
                    App.ShowPos();
                    break;

                case EmployeeType.Manager:
                case EmployeeType.FinanceClerk:
                    var dashboard = new DashboardPage
                    {
                        DataContext = _services.GetRequiredService<MainViewModel>()
                    };

                    await _nav.ReplaceAsync(dashboard);
                    break;

                default:
                    // A null session or an unknown type signs the user out again and shows the
                    // generic error.
                    await _session.LogOutAsync();
                    Error = "Diqka shkoi gabim!";
                    break;
            }
        }
        catch (AuthException ex)
        {
            Console.WriteLine(ex.Message);
    
            // Maps the employee-specific error codes. Any other code gets the generic message.
            Error = ex.Message switch
            {
                "business-not-found" =>
                    "Nuk u gjet ndonje biznes me kete emer",

                "employee-not-found" =>
                    "Nuk u gjet ndonje punonjes me kete emer perdoruesi",

                "invalid-password" =>
                    "Fjalekalimi eshte gabim",

                _ => "Diqka shkoi gabim!"
            };
        }
        catch (HttpRequestException)
        {
            Error = "Nuk ka lidhje me internetin";
        }
        catch (Exception e)
        {
            Console.WriteLine(e.Message);
            Error = "Diqka shkoi gabim!";
            Logger.Error(e.Message);
        }
        finally
        {
            Loading = false;
        }
    }

    /// <summary>
    /// Each of these four handlers clears a shown error as soon as the user edits an input.
    /// </summary>
    partial void OnEmailChanged(string value) => Error = string.Empty;

    partial void OnPasswordChanged(string value) => Error = string.Empty;

    partial void OnBusinessNameChanged(string value) => Error = string.Empty;

    partial void OnUsernameChanged(string value) => Error = string.Empty;
}
