using CommunityToolkit.Mvvm.ComponentModel;

namespace SyreLia.ViewModels;

public partial class DashboardViewModel : ObservableObject { }
