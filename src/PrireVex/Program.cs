/*
 * Runs a one-shot module update first, then loads ElmeRenStarter.DLL from the working directory by
 * reflection and shows its entry form. The form type is found by name and inheritance depth,
 * created through its parameterless constructor and passed to Application.Run; any failure along
 * the way is shown in a message box and the application exits.
 */
using System;
using System.Windows.Forms;
using System.Reflection;
using System.IO;

namespace PrireVex
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {
            // The timer is off here, so outdated module files are checked and rewritten
            // synchronously before the DLL below is loaded; Basla handles its own errors and
            // returns false.
            new Updater(false).Basla();
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Form newForm = FormYarat();
            if (newForm != null)
                Application.Run(newForm);
        }
        private static Form FormYarat()
        {
            try
            {
                Assembly DLLAssembly = null;
                Form mainForm = null;
                try
                {
                    DLLAssembly = Assembly.LoadFrom(Directory.GetCurrentDirectory() + "\\ElmeRenStarter.DLL");
                }
                catch
                { throw; }
                Type[] asstypes = DLLAssembly.GetTypes();
                for (int i = 0; i < asstypes.Length; i++)
                {
                    // Matches only a type two inheritance levels below Form, such as a class
                    // deriving from a Form subclass; a class deriving from Form directly is
                    // skipped.
                    if (asstypes[i] != null && asstypes[i].BaseType.BaseType == typeof(Form) &&
                        asstypes[i].Name == "ElmeRenHBYSGirisForm")
                    {
                        mainForm = (Form)Activator.CreateInstance(asstypes[i]);
                        DLLAssembly = null;
                        return mainForm;
                    }
                }
                return mainForm;
            }
            catch (Exception ex)
            {
                // Load, reflection and constructor errors all end here with null, so Main returns
                // without running any form.
                MessageBox.Show(ex.Message);
                return null;
            }
        }
    }
}
