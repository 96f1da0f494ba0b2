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
}
