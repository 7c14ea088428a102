using System.Collections.Generic;
using System.Xml;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;

namespace Connexus
{
    /// <summary>
    /// Plays the named sound effects and the music playlists listed in the music data file.
    /// </summary>
    public class SoundManager
    {
        static SoundManager Self = null;

        Dictionary<string, SoundEffect> Sounds = new Dictionary<string, SoundEffect>();
        Dictionary<string, List<SoundEffect>> Playlists = new Dictionary<string, List<SoundEffect>>();

        internal List<SoundEffect> Playlist;
        internal int Track;
        internal SoundEffectInstance Music;

        SoundManager()
        {
        }

        public static SoundManager Get()
        {
            if (Self == null)
                Self = new SoundManager();
            return Self;
        }

        /// <summary>
        /// Reads Sound elements (Name, File) and Playlist elements (Name) holding Track elements
        /// (File); files are read through TitleContainer.
        /// </summary>
        public void LoadMusic(string filename)
        {
            List<SoundEffect> currList = null;
            using (XmlReader reader = XmlReader.Create(TitleContainer.OpenStream(filename), new XmlReaderSettings { CloseInput = true }))
            {
                while (reader.Read())
                {
                    if (reader.NodeType != XmlNodeType.Element)
                        continue;

                    if (reader.Name == "Sound")
                    {
                        Sounds[reader.GetAttribute("Name")] = LoadSound(reader.GetAttribute("File"));
                    }
                    else if (reader.Name == "Playlist")
                    {
                        currList = new List<SoundEffect>();
                        Playlists[reader.GetAttribute("Name")] = currList;
                    }
                    else if (reader.Name == "Track")
                    {
                        currList.Add(LoadSound(reader.GetAttribute("File")));
                    }
                }
            }
        }

        SoundEffect LoadSound(string file)
        {
            using (System.IO.Stream stream = TitleContainer.OpenStream(file))
            {
                return SoundEffect.FromStream(stream);
            }
        }

        /// <summary>
        /// Plays nothing while SoundEnabled is false; returns whether the sound was started.
        /// </summary>
        public bool PlaySound(string name)
        {
            SoundEffect sound;
            return DataCollector.Get().GetBool("SoundEnabled") && Sounds.TryGetValue(name, out sound) && sound.Play();
        }

        public void PlayMusic(string playlist)
        {
            StopMusic();
            if (Playlists.TryGetValue(playlist, out Playlist))
                PlayTrack(0);
        }

        public void StopMusic()
        {
            if (Music != null)
                Music.Dispose();
            Music = null;
            Playlist = null;
        }

        /// <summary>
        /// The instance of the track before is released, so its sound source is free again.
        /// </summary>
        void PlayTrack(int track)
        {
            if (Music != null)
                Music.Dispose();
            Track = track;
            Music = Playlist[track].CreateInstance();
            Music.Play();
        }

        /// <summary>
        /// Moves to the next track when one ends, and back to the first after the last.
        /// </summary>
        public void Update(GameTime gameTime)
        {
            if (Music != null && Music.State == SoundState.Stopped)
                PlayTrack((Track + 1) % Playlist.Count);
        }
    }
}
