using System.Windows;

namespace GALMEDOR
{
	public partial class App: Application
	{
	}
}
