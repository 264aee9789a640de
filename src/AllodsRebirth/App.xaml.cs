using System.Windows;

namespace AllodsRebirth;

public partial class App : Application { }
