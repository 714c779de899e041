using Avalonia.Controls;

namespace BriroNor.Tools.SqlRecovery.Views
{
    public partial class SqlRecoveryWindow : Window
    {
    }
}
