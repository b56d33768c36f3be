namespace ElmeVio
{
    /// <summary>
    /// The MAUI application: one window showing MainPage, and the resources its pages use.
    /// </summary>
    public class App : Application
    {
        public App()
        {
            Resources.Add("PageBackgroundColor", Colors.White);
        }

        protected override Window CreateWindow(IActivationState? activationState)
        {
            return new Window(new MainPage());
        }
    }
}
