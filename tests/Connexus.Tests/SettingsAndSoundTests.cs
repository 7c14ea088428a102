using Xunit;

namespace Connexus.Tests
{
    [Collection("Game")]
    public class SettingsAndSoundTests
    {
        [Fact]
        public void SavedSettingsComeBackAtTheNextStart()
        {
            DataCollector data = DataCollector.Get();
            data.SetValue("MusicOn", false);
            data.SetValue("ScoreLimit", 33);
            data.SaveData();
            data.ResetData();
            Assert.True(data.GetBool("MusicOn"));

            data.LoadContent();
            Assert.False(data.GetBool("MusicOn"));
            Assert.Equal(33, data.GetInt("ScoreLimit"));
            data.ResetData();
            data.SaveData();
        }

        [Fact]
        public void DefaultsAndUnknownNames()
        {
            DataCollector data = DataCollector.Get();
            data.SetValue("SoundEnabled", false);
            data.SetValue("Unknown", 5);
            data.ResetData();
            Assert.True(data.GetBool("MusicOn"));
            Assert.True(data.GetBool("SoundEnabled"));
            Assert.Equal(1, data.GetInt("NumberOfRounds"));
            Assert.Equal(0, data.GetInt("EndCondition"));
            Assert.False(data.GetBool("Unknown"));
            Assert.Equal(0, data.GetInt("Unknown"));
        }

        [Fact]
        public void IncrementCountsOnFromZero()
        {
            DataCollector data = DataCollector.Get();
            data.ResetData();
            data.Increment("PlayerWins3");
            data.Increment("PlayerWins3");
            Assert.Equal(2, data.GetInt("PlayerWins3"));
        }

        [Fact]
        public void SoundsPlayOnlyWhileSoundIsEnabled()
        {
            DataCollector data = DataCollector.Get();
            foreach (string name in new[] { "blip1", "blip2", "error2", "doubleblip", "power1", "crunch1" })
            {
                data.SetValue("SoundEnabled", true);
                Assert.True(SoundManager.Get().PlaySound(name));
                data.SetValue("SoundEnabled", false);
                Assert.False(SoundManager.Get().PlaySound(name));
            }
            data.SetValue("SoundEnabled", true);
        }

        [Fact]
        public void PlaylistMovesOnWhenATrackEndsAndWraps()
        {
            SoundManager sound = SoundManager.Get();
            sound.PlayMusic("ConnexusPlaylist");
            Assert.Equal(0, sound.Track);
            sound.Music.Stop();
            sound.Update(null);
            Assert.Equal(1, sound.Track);
            sound.Music.Stop();
            sound.Update(null);
            Assert.Equal(0, sound.Track);
            sound.StopMusic();
            Assert.Null(sound.Music);
        }
    }
}
