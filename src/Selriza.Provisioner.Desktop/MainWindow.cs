using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Threading;
using Selriza.Provisioner.Core.Installation;
using Selriza.Provisioner.Core.Library;

namespace Selriza.Provisioner.Desktop;

public partial class MainWindow : Window
{
}
