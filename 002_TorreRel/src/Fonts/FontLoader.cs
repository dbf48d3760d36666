/*
 * Loads TrueType fonts embedded as manifest resources into a static PrivateFontCollection exposed
 * through Fonts. Both public overloads read resources from the assembly that called them, and the
 * parameterless one picks every resource name ending in ".ttf". Each load replaces Fonts with a
 * new collection, so fonts from an earlier call are no longer in it.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Text;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace TorreRel.Fonts
{
    public static class FontLoader
    {
        private static PrivateFontCollection fonts;

        public static PrivateFontCollection Fonts
        {
            get { return fonts; }
            set { fonts = value; }
        }

        /// <summary>
        /// NoInlining makes GetCallingAssembly return the caller's assembly rather than this one.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void LoadFonts(string[] resourceNames)
        {
            LoadFonts(Assembly.GetCallingAssembly(), resourceNames);
        }

        private static void LoadFonts(Assembly assembly, string[] resourceNames)
        {
            Fonts = new PrivateFontCollection();
            foreach(string resourceName in resourceNames) {
                Stream stream = assembly.GetManifestResourceStream(resourceName);
                // A name with no resource ends the whole load: fonts added so far stay, and later
                // names are skipped.
                if(stream == null)
                    return;

                var buffer = new byte[stream.Length];
                stream.Read(buffer, 0, buffer.Length);
                stream.Close();
                // The font bytes are copied into unmanaged memory because AddMemoryFont takes a
                // pointer and a length. The collection reads the font from that memory whenever
                // text is drawn, so it stays allocated for the life of the process.
                var fontPtr = System.Runtime.InteropServices.Marshal.AllocCoTaskMem(buffer.Length);

                System.Runtime.InteropServices.Marshal.Copy(buffer, 0, fontPtr, buffer.Length);
                Fonts.AddMemoryFont(fontPtr, buffer.Length);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void LoadFonts()
        {
            Assembly assembly = Assembly.GetCallingAssembly();
            string[] streamNames = assembly.GetManifestResourceNames();
            List<string> names = new List<string>();
            foreach(string str in streamNames) {
                if(str.EndsWith(".ttf"))
                    names.Add(str);
            }
            LoadFonts(assembly, names.ToArray());
        }
    }
}
