using UnityEngine;
using Xunit;

public class Jobs : Scene {
    [Fact]
    public void PlayingTapeIsCaptioned() {
        Write("intro.alt", "0|2|Merhaba", "2|4|Hoşça kal");
        StartPlugin();
        var vp = Video("intro", 10, 3f);
        Run(1f);
        Assert.Equal("Merhaba", Caption);
        Run(2f);
        Assert.Equal("Hoşça kal", Caption);
    }

    [Theory, InlineData(true), InlineData(false)]
    public void DumpSettingLogsOneShotsWithoutSubtitles(bool on) {
        if (on) Write("soltavio.kasetaltyazi.cfg", "[Debug]", "DumpSounds = true");
        StartPlugin();
        new GameObject("door").AddComponent<AudioSource>().PlayOneShot(new AudioClip { name = "door", length = 1.5f });
        Assert.Equal(on, Log.Contains("[Info   :Kaset Altyazi] Sound playing: 'door' (1.5 s)"));
    }
}
