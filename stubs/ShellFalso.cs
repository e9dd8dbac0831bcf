// STAND-IN: the Windows Shell folder objects (Shell.Application, Folder, FolderItems,
// FolderItem) through which Mtp.cs reads an Android GPS plugged in by USB as a media player
// (MTP). Here there is no Shell (no COM) and no device: these classes walk a plain folder tree
// laid out like the device (one folder per device, its storages, the program folders with
// content/, sys.txt, map/ or mg/baseline/). Only the members Mtp.cs calls through `dynamic`.
// Public, so that the dynamic calls bind. Compiled into the test project only.
using System;
using System.IO;
using System.Linq;

namespace EvvoMex.Stubs
{
    // Shell.Application
    public class ShellFalso
    {
        readonly string equipo;
        public ShellFalso(string equipo) { this.equipo = equipo; }
        // 17 = "Este equipo": una carpeta por aparato.
        public CarpetaFalsa NameSpace(object cual) { return new CarpetaFalsa(equipo); }
    }

    // Folder
    public class CarpetaFalsa
    {
        readonly string ruta;
        public CarpetaFalsa(string ruta) { this.ruta = ruta; }
        public ItemsFalsos Items()
        {
            return new ItemsFalsos(Directory.GetFileSystemEntries(ruta)
                .OrderBy(x => x, StringComparer.Ordinal).Select(x => new ItemFalso(x)).ToArray());
        }
    }

    // FolderItems
    public class ItemsFalsos
    {
        readonly ItemFalso[] items;
        public ItemsFalsos(ItemFalso[] items) { this.items = items; }
        public int Count { get { return items.Length; } }
        public ItemFalso Item(int i) { return items[i]; }
    }

    // FolderItem
    public class ItemFalso
    {
        public ItemFalso(string ruta) { Path = ruta; }
        public string Path { get; private set; }
        public string Name { get { return System.IO.Path.GetFileName(Path); } }
        public bool IsFolder { get { return Directory.Exists(Path); } }
        public CarpetaFalsa GetFolder { get { return IsFolder ? new CarpetaFalsa(Path) : null; } }
    }
}
