/*
 * The Home page, created once and lazily. Instance builds it on first access and returns that same
 * page afterwards.
 */
using System;
using System.Windows.Controls;

namespace SolbeTia.Core.Views
{
    /// <summary>
    /// The Home page.
    /// </summary>
    public partial class Start : Page
    {
        private static readonly Lazy<Start> _instance = new Lazy<Start>(() => new Start());
        public static Start Instance => _instance.Value;

        private Start()
        {
            InitializeComponent();
        }
    }
}
