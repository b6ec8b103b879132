namespace quarovo
{
    /// <summary>
    /// Entry point only while App.xaml.cs (whose Main needs MainFrame) is outside the build; it
    /// goes when App joins.
    /// </summary>
    static class PendingMain
    {
        [System.STAThread]
        static void Main()
        {
        }
    }
}
