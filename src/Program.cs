/*
 * Starts the Zeus form on the UI thread, passing optional first and second command-line arguments
 * as user and password.
 */
namespace s_zeus {
    using System;
    using System.Windows.Forms;

    public static class Program {

        [STAThread]
        public static void Main(string[] args) {
            Zeus zeus = new Zeus();
            zeus.user_st = args.Length > 0 ? args[0] : string.Empty;
            zeus.pwd_st = args.Length > 1 ? args[1] : string.Empty;
            Application.Run(zeus);
        }
    }
}
