/*
 * Names of the data formats the framework recognizes. GetFormats returns the four built-in names,
 * and DataObject uses that list to decide which stored formats it refuses to return.
 */
using System;
using System.Windows;

namespace Valvavel.WebApp.Framework
{
    public class DataFormats
    {        
        public const string FileDrop = "FileDrop";        
        public const string Text = "Text";
        public const string StringFormat = "System.String";
        public const string Serializable = "PersistentObject";

        internal static string[] GetFormats()
        {
            return new string[] { DataFormats.FileDrop, DataFormats.Text, DataFormats.StringFormat, DataFormats.Serializable };
        }
    }
}
