using System;

namespace GartaRix.Config
{
    static class Program
    {
        /// <summary>
        /// GartaRixConfig PREFIX PROFILE TOKEN: enrolls this machine; exit code 0 on success.
        /// </summary>
        [STAThread]
        static int Main(string[] args)
        {
            return Enrollment.Create(args.Length > 0 ? args[0] : null, args.Length > 1 ? args[1] : null,
                args.Length > 2 ? args[2] : null) ? 0 : 1;
        }
    }
}
