using System;
using Xunit;

public class Rules : Scene {
    // A clip matches a track within 1.5 s of its @length. A track without @length scores 1.4,
    // and on equal scores the first candidate, from beside the plug-in, wins.
    [Fact]
    public void SoundTrackIsChosenByClipLength() {
        Write("any.alt", "@sound=horn", "0|9|any");
        Write("three.alt", "@sound=horn", "@length=3", "0|9|three");
        Write("bell.alt", "@sound=bell", "@length=3", "0|9|bell");
        Write("altyazilar/other.alt", "@sound=horn", "0|9|other");
        StartPlugin();
        var src = Sound("horn", 1f, 1f);
        Func<string, float, string> hear = (name, length) => {
            src.clip = new UnityEngine.AudioClip { name = name, length = length };
            src.Play();
            Run(0.75f);
            return Caption;
        };
        Assert.Equal("three", hear("horn", 4.3f));
        Assert.Equal("any", hear("horn", 4.45f));
        Assert.Equal("bell", hear("bell", 4.45f));
        Assert.Null(hear("bell", 4.55f));
    }

    [Fact]
    public void NumberThatDoesNotParseStopsLoading() {
        Write("bad.alt", "@length=ten");
        Assert.Throws<FormatException>(StartPlugin);
    }
}
