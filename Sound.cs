using System;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.IO;

namespace Viewer
{
    //
    // This class is used to play a wav sound file. It uses native code (PlaySound)
    // to play the file.
    //
    // It looks for sound files in the "sound" folder inside the application's
    // data folder. The constructor takes just the file name, not including the
    // folder path. This object should not be constructed for every sound to be
    // played because of the time it takes to load the file from disk. Keep several
    // around and just call Play() when you need them.
    //
    public class Sound
    {
        [DllImport("coredll.dll")]
        private static extern int PlaySound(byte[] buff, IntPtr hMod, int flags);
        private const int SND_SYNC      = 0;       // play synchronously (default)
        private const int SND_ASYNC     = 1;       // play asynchronously
        private const int SND_MEMORY    = 4;       // pszSound points to a memory file
        private const int SND_FILENAME  = 0x20000; // name is a file name
        private const int SND_RESOURCE  = 0x40004; // name is a resource name or atom

        // Buffer holding the wav file contents
        private byte[] wav_buff;
        // The name of the sound
        private string name;
        // Keeps the buffer of the sound playing now in place until the next sound replaces it
        private static GCHandle playing;

        public Sound(string filename)
        {
            string dir = Path.Combine(Database.GetMyFolder(), "sound");

            // Read in the wav file contents
            using (FileStream fs = File.OpenRead(SoundPath(dir, filename)))
            {
                // The whole file is read into memory at once, so its length must fit in an int.
                int l = (int)fs.Length;
                wav_buff = new byte[l];
                fs.Read(wav_buff, 0, l);
                fs.Close();
            }
            name = filename;
        }
        // Use to make a Sound from incoming bytes over the wire
        public Sound(string nm, byte[] bytes)
        {
            // The caller's array is kept as is, so later changes to it affect Play and Save.
            wav_buff = bytes;
            name = nm;
        }
        public string Name { get { return name; } }
        //
        // Build the full path of a sound file, accepting only a plain file
        // name that refers to an entry directly inside the sound folder.
        //
        private static string SoundPath(string dir, string file)
        {
            // Only a bare file name directly inside the sound folder passes. A name with any
            // folder part, an empty name, "." or ".." throws ArgumentException, which keeps reads
            // and writes inside that folder.
            if (file == null || file.Length == 0 || file != Path.GetFileName(file)
                || file == "." || file == "..")
                throw new ArgumentException("Invalid sound file name", "file");
            return Path.Combine(dir, file);
        }
        //
        // Get the name of all the sounds in the sound folder.
        //
        public static string[] FindAll()
        {
            string dir = Path.Combine(Database.GetMyFolder(), "sound");
            string[] files = Directory.GetFiles(dir, "*.wav");
            if (files == null)
                return null;
            // Folder paths are stripped, so each entry can be passed straight to Sound(string).
            string[] list = new string[files.Length];
            for (int i = 0; i < files.Length; i++)
                list[i] = Path.GetFileName(files[i]);
            return list;
        }
        //
        // Save this file to the sound folder
        //
        public void Save()
        {
            string dir = Path.Combine(Database.GetMyFolder(), "sound");
            // File.Create replaces any existing sound of the same name.
            using (FileStream fs = File.Create(SoundPath(dir, name)))
            {
                fs.Write(wav_buff, 0, wav_buff.Length);
                fs.Flush();
                fs.Close();
            }
        }
        //
        // Play this sound.
        //
        public void Play()
        {
            // SND_MEMORY makes PlaySound treat wav_buff as a complete wav file image rather than a
            // name. SND_ASYNC returns before playback ends, so the buffer must not change while it
            // plays, and it is pinned so that the garbage collector does not move it either.
            lock (typeof(Sound))
            {
                GCHandle was = playing;
                playing = GCHandle.Alloc(wav_buff, GCHandleType.Pinned);
                PlaySound(wav_buff, IntPtr.Zero, SND_ASYNC | SND_MEMORY);
                if (was.IsAllocated)
                    was.Free();
            }
        }
    }
}
