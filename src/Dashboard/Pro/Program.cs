/*
 * Process entry point: creates the shared App on an STA thread, as WPF requires, and calls
 * InitializeComponent before Run, which blocks until the application exits.
 */
using System;
using Dashboard.Shared;

namespace Dashboard.Pro
{
    public static class Program
    {
        [STAThread]
        public static void Main( )
        {
            var app = new global::Dashboard.Shared.App( );
            app.InitializeComponent( );
            app.Run( );
        }
    }
}
