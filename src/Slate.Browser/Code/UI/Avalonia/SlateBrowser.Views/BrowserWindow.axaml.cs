using Avalonia;
using Avalonia.Controls;

namespace SlateBrowser.Views;

public partial class BrowserWindow : Window
{
}
