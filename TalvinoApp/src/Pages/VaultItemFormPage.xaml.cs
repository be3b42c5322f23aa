using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Talvino.App.Controls;
using Talvino.App.ViewModels;
using Talvino.Core.Localization;
using Talvino.Core.Models;

namespace Talvino.App.Pages;

public sealed partial class VaultItemFormPage : UserControl
{
}
