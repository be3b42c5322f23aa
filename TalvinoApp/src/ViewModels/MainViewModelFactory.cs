namespace Talvino.App.ViewModels;

/// <summary>Creates the view model that the app's main window runs on.</summary>
public static class MainViewModelFactory
{
    public static MainViewModel Create() => new();
}
