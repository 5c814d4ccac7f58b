using System;
using System.Linq;
using System.Windows.Forms;

namespace AldaVex {
static class Program {
 /// <summary>
 /// "--self-test" opens the form in self-test mode.
 /// </summary>
 [STAThread]
 static void Main(string[] args){Application.EnableVisualStyles();Application.SetCompatibleTextRenderingDefault(false);Application.Run(new PulseForm(args.Contains("--self-test")));}
}}
