using System.Windows;

namespace GetStandings {
    
    public partial class App : Application {
    }
}
