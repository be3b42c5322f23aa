/*
 * Forwards each button press of the multi-selection panel to its host as a data-free event, while
 * the markup binds labels and button states to a selection view model supplied through Bind.
 */
using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Talvino.App.ViewModels;

namespace Talvino.App.Controls;

public sealed partial class MultiSelectSummaryView : UserControl
{
  public MultiSelectSummaryView()
  {
    InitializeComponent();
  }

  /// <summary>
  /// Starts as a fresh instance so the bindings have a non-null source before Bind is called.
  /// </summary>
  public EntrySelectionViewModel Selection { get; private set; } = new();

  public event EventHandler? ExportRequested;
  public event EventHandler? ToggleSelectAllRequested;
  public event EventHandler? ClearSelectionRequested;
  public event EventHandler? ExitRequested;

  public void Bind(EntrySelectionViewModel selection)
  {
    Selection = selection ?? throw new ArgumentNullException(nameof(selection));
    // Re-evaluates the x:Bind bindings, which otherwise keep showing the previous view model's
    // values after Selection is replaced.
    Bindings.Update();
  }

  private void ExportButton_Click(object sender, RoutedEventArgs e)
    => ExportRequested?.Invoke(this, EventArgs.Empty);

  private void ToggleSelectAllButton_Click(object sender, RoutedEventArgs e)
    => ToggleSelectAllRequested?.Invoke(this, EventArgs.Empty);

  private void ClearButton_Click(object sender, RoutedEventArgs e)
    => ClearSelectionRequested?.Invoke(this, EventArgs.Empty);

  private void ExitButton_Click(object sender, RoutedEventArgs e)
    => ExitRequested?.Invoke(this, EventArgs.Empty);
}
