/*
 * Builds the application and, whenever the platform asks for a window, returns one showing
 * MainPage titled SELNEVIK.
 */
namespace SelneVik.Desktop
{
    public partial class App : Application
    {
        public App()
        {
            InitializeComponent();
        }

        protected override Window CreateWindow(IActivationState? activationState)
        {
            var window = new Window(new MainPage())
            {
                Title = "SELNEVIK"
            };

            return window;
        }
    }
}
