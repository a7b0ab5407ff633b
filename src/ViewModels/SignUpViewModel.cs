/*
 * Drives the account creation form. Each input is an observable string, and any edit to one of
 * them clears the shown Error through the OnPropertyChanged override. HandleSignUp validates
 * locally, sends a SignUpBody through SessionService, and on success replaces the current page
 * with a DashboardPage. Known AuthException codes are mapped to user-facing messages in Error, and
 * Loading drives ButtonText while the request runs.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Threading.Tasks;
using Avalonia.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using SyreLia.Exceptions;
using SyreLia.Services;
using SyreLia.Views;


namespace SyreLia.ViewModels
{
    public partial class SignUpViewModel : ObservableObject
    {
        SessionService _session;
        INavigation _nav;
        /// <summary>
        /// Used only to resolve the MainViewModel that becomes the dashboard's DataContext.
        /// </summary>
        IServiceProvider _services;
        public SignUpViewModel(SessionService session, INavigation nav, IServiceProvider services)
        {
            _session = session;
            _nav = nav;
            _services = services;
            FirstName = string.Empty;
            LastName = string.Empty;
            BusinessName = string.Empty;
            Email = string.Empty;
            Password = string.Empty;
            ConfirmPassword = string.Empty;
            InvitationCode = string.Empty;
        }
        [ObservableProperty]
        public partial string FirstName { get; set; } = string.Empty;
        [ObservableProperty]
        public partial string LastName { get; set; } = string.Empty;
        [ObservableProperty]
        public partial string BusinessName { get; set; } = string.Empty;
        [ObservableProperty]
        public partial string Email { get; set; } = string.Empty;
        [ObservableProperty]
        public partial string Password { get; set; } = string.Empty;
        [ObservableProperty]
        public partial string ConfirmPassword { get; set; } = string.Empty;
        [ObservableProperty]
        public partial string InvitationCode { get; set; } = string.Empty;
        [ObservableProperty]
        public partial string Error { get; set; } = string.Empty;
        /// <summary>
        /// ButtonText is computed, so this attribute is what makes the view refresh the button
        /// label when Loading flips.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(ButtonText))]
        public partial bool Loading { get; set; } = false;

        public string ButtonText => Loading ? "Duke krijuar..." : "Krijo";
        /// <summary>
        /// Every property change passes through here, including the generated setters of the form
        /// fields.
        /// </summary>
        protected override void OnPropertyChanged(System.ComponentModel.PropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);
            // Error itself must be excluded or clearing it would recurse. Loading and ButtonText
            // are excluded so the finally block setting Loading back to false does not erase an
            // error message just set in the catch block.
            if (e.PropertyName != nameof(Error) &&
                e.PropertyName != nameof(Loading) &&
                e.PropertyName != nameof(ButtonText))
            {
                Error = string.Empty;
            }
        }

        [RelayCommand]
        public async Task HandleSignUp()
        {
            try
            {
                // Email and Password are not checked here because the following checks cover them.
                if (string.IsNullOrWhiteSpace(FirstName) ||
                    string.IsNullOrWhiteSpace(LastName) ||
                    string.IsNullOrWhiteSpace(BusinessName) ||
                    string.IsNullOrWhiteSpace(InvitationCode))
                {
                    Error = "Ju lutemi kompletoni formen";
                    return;
                }

                // Uses the DataAnnotations attribute directly as a format check, without any model
                // validation pipeline.
                var emailValidator = new EmailAddressAttribute();
                if (!emailValidator.IsValid(Email))
                {
                    Error = "Email adresa nuk eshte valide";
                    return;
                }

                // For example, a five-character password such as "abc12" stops here before any
                // request is sent.
                if (Password.Length < 6)
                {
                    Error = "Fjalekalimi duhet te kete se paku 6 karaktere";
                    return;
                }

                // Runs after the length check, so a short password reports length rather than
                // mismatch.
                if (Password != ConfirmPassword)
                {
                    Error = "Fjalekalimet nuk perputhen";
                    return;
                }

                // Set only after all local checks pass, so validation errors never show the busy
                // label.
                Loading = true;
                var signUpBody = new SignUpBody
                {
                    FirstName = FirstName,
                    LastName = LastName,
                    BusinessName = BusinessName,
                    Email = Email,
                    Password = Password,
                    InvitationCode = InvitationCode
                };

                // Expected to signal server-side rejections as AuthException, whose Message
                // carries a code handled below.
                await _session.SignUp(signUpBody);

                // MainViewModel comes from the service container, so its lifetime follows that
                // registration.
                DashboardPage page = new DashboardPage
                {
                    DataContext = _services.GetRequiredService<MainViewModel>()
                };


                // Replace rather than push, so the sign-up page is not left beneath the dashboard.
                await _nav.ReplaceAsync(page);

            }
            catch (AuthException e)
            {
                // Several codes reuse the same messages as the local checks; any unrecognised code
                // gets the generic message.
                switch (e.Message)
                {
                    case "invalid-email":
                        Error = "Email adresa nuk eshte valide";
                        break;
                    case "weak-passowrd":
                        Error = "Fjalekalimi duhet te kete se paku 6 karaktere";
                        break;
                    case "invalid-code":
                        Error = "Kodi i fteses nuk eshte valid";
                        break;
                    case "email-in-use":
                        Error = "Ky email tashme eshte ne perdorim";
                        break;
                    default:
                        Error = "Diqka shkoi gabim";
                        break;
                }
                // Only AuthException is caught; other exception types leave the method after the
                // finally block resets Loading.
                Logger.Error(e.Message);
                return;
            }
            finally
            {
                Loading = false;
            }
        }
        [RelayCommand]
        public async Task NavigateToSignInPage()
        {
            await _nav.PopAsync();
        }
    }

}
