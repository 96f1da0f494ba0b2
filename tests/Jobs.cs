/*
 * End-to-end tests of the subtitle plug-in on the stub engine. Each test writes subtitle files,
 * whose lines read start|end|text and whose '@sound=' or '@length=' lines tie them to a sound or a
 * clip length. It then starts the plug-in and plays tapes or sounds at set distances. Finally it
 * advances time and checks the caption shown, the panel or the log.
 */
using System;
using System.Linq;
using TMPro;
using UnityEngine;
using Xunit;

public class Jobs : Scene {
    [Fact]
    public void LoadsBothFoldersAndCountsTapesAndSounds() {
        // The '#' line is skipped, and the text keeps everything after the second '|', with the
        // escaped \n turned into a line break, as the asserted caption shows.
        Write("intro.alt", "# 0|9|comment", "0|9|a|b\\nc");
        Write("horn.alt", "@sound=horn", "0|1|honk");
        Write("altyazilar/INTRO.alt", "0|9|skipped");
        Write("altyazilar/outro.alt", "0|9|outro");
        Write("altyazilar/horn2.alt", "@sound=horn", "@length=3", "0|1|honk");
        StartPlugin();
        // Two tapes, not three: INTRO.alt names intro again in other letters and is dropped, the
        // top folder's intro winning, while both horn files count as sounds.
        Assert.Contains("[Info   :Kaset Altyazi] Loaded subtitles for 2 tapes and 2 sounds from " + Dir, Log);
        Video("intro", 10, 1f);
        Run(0.5f);
        Assert.Equal("a|b\nc", Caption);
    }

    // Cues that overlap are joined, and a cue's end is not part of it.
    [Fact]
    public void PlayingTapeIsCaptionedByItsTime() {
        Write("intro.alt", "0|2|one", "1|3|two");
        StartPlugin();
        Video("intro", 10, 3f);
        Run(0.5f);
        Assert.Equal("one", Caption);
        Run(1f);
        Assert.Equal("one\ntwo", Caption);
        // At 2.0 s the first cue has reached its end of 2, so only two is left; at 3.0 s both are
        // over.
        Run(0.5f);
        Assert.Equal("two", Caption);
        Run(1f);
        Assert.Null(Caption);
    }

    // The nearest caption shows, of tapes and sounds alike.
    [Fact]
    public void NearestTapeInReachWithItsLengthShows() {
        Write("a.alt", "0|9|a");
        Write("b.alt", "0|9|b");
        Write("c.alt", "@length=30", "0|9|c");
        Write("horn.alt", "@sound=horn", "0|9|horn");
        StartPlugin();
        // a at 51 is out of reach, and c, though nearest, plays a 10 s clip while its file asks
        // @length=30, so nothing shows.
        Video("a", 10, 51f);
        Video("c", 10, 1f);
        Run(1.5f);
        Assert.Null(Caption);
        // Now a at 10 is nearer than the horn at 15 and b at 20.
        Video("a", 10, 10f);
        Video("b", 10, 20f);
        Sound("horn", 9f, 15f).Play();
        Run(1f);
        Assert.Equal("a", Caption);
    }

    // A muted sound, or one beyond its maxDistance and the floor of 5, is not heard.
    [Fact]
    public void AudibleSoundIsCaptionedByItsTime() {
        Write("horn.alt", "@sound=horn", "0|1|one", "1|9|two");
        StartPlugin();
        var muted = Sound("horn", 5f, 1f);
        muted.mute = true;
        muted.Play();
        // This one is 6 away, past both its maxDistance of 2 and the floor of 5.
        var far = Sound("horn", 5f, 6f);
        far.maxDistance = 2f;
        far.Play();
        Run(1.5f);
        Assert.Null(Caption);
        // This one is past its maxDistance of 2 but within the floor of 5, so it is heard: one at
        // 0.75 s, two at 1.25 s.
        var near = Sound("horn", 5f, 4f);
        near.maxDistance = 2f;
        near.Play();
        Run(0.75f);
        Assert.Equal("one", Caption);
        Run(0.5f);
        Assert.Equal("two", Caption);
    }

    // Each overload is hooked. The second play, a moment later, is the same one-shot: only the
    // first is timed.
    [Fact]
    public void OneShotIsCaptionedAtItsPitchUntilItsClipEnds() {
        Write("horn.alt", "@sound=horn", "0|1.1|one", "1.1|9|two");
        StartPlugin();
        var src = Sound("horn", 2f, 1f);
        // At pitch 2 the 2 s clip runs out after 1 s of real time.
        src.pitch = 2f;
        src.PlayOneShot(src.clip, 0.5f);
        Run(0.125f);
        src.PlayOneShot(src.clip);
        Run(0.5f);
        // After 0.625 s the clip stands at 1.25 s, so two shows; timed from the second play it
        // would stand at 1.0 s and show one. By 1.125 s the clip has ended.
        Assert.Equal("two", Caption);
        Run(0.5f);
        Assert.Null(Caption);
    }

    [Fact]
    public void PanelTakesHudFontGrowsWithLinesAndHidesWithoutCamera() {
        var chat = new GameObject("chat").AddComponent<TextMeshProUGUI>();
        chat.font = new TMP_FontAsset();
        HUDManager.Instance = new HUDManager { chatText = chat };
        Write("intro.alt", "0|1|one", "1|2|two\\nlines");
        StartPlugin();
        Run(0.5f);
        // No cue has played yet, so no canvas exists.
        Assert.Null(GameObject.Find("KasetAltyaziCanvas"));
        Video("intro", 3, 1f);
        Run(0.75f);
        // The label takes the HUD chat's font.
        Assert.Same(chat.font, Label.font);
        var panel = GameObject.Find("KasetAltyaziCanvas/Panel").GetComponent<RectTransform>();
        float oneLine = panel.sizeDelta.y;
        Run(0.5f);
        // The second cue's two lines make the panel taller.
        Assert.True(panel.sizeDelta.y > oneLine);
        StartOfRound.Instance.activeCamera = null;
        Run(0.125f);
        Assert.Null(Caption);
    }

    [Fact]
    public void EachPlayIsLoggedOnce() {
        Write("intro.alt", "0|1|x");
        Write("horn.alt", "@sound=horn", "0|1|y");
        Write("bell.alt", "@sound=bell", "0|1|z");
        StartPlugin();
        Video("intro", 12.5, 1f);
        Video("ad", 3, 1f);
        Sound("horn", 2f, 1f).Play();
        Sound("horn", 2f, 2f).Play();
        var bell = Sound("bell", 0.5f, 1f);
        Run(1.5f);
        bell.PlayOneShot(bell.clip);
        Run(1.5f);
        bell.PlayOneShot(bell.clip);
        // Horn is logged once though two sources play it, and bell once for two one-shots; ad has
        // no file and is logged with subtitles: no, and lengths keep one decimal, so 3 reads 3.0.
        Assert.Equal(new[] {
            "[Info   :Kaset Altyazi] Video playing: 'intro' (12.5 s), subtitles: yes",
            "[Info   :Kaset Altyazi] Video playing: 'ad' (3.0 s), subtitles: no",
            "[Info   :Kaset Altyazi] Sound playing: 'horn' (2.0 s)",
            "[Info   :Kaset Altyazi] Sound playing: 'bell' (0.5 s)" },
            Log.Split(Environment.NewLine).Where(l => l.Contains(" playing: ")));
    }

    [Theory, InlineData(true), InlineData(false)]
    public void DumpSettingLogsOneShotsWithoutSubtitles(bool on) {
        // The name is the plug-in's GUID plus .cfg, as BaseUnityPlugin builds its config path.
        if (on) Write("soltavio.kasetaltyazi.cfg", "[Debug]", "DumpSounds = true");
        StartPlugin();
        new GameObject("door").AddComponent<AudioSource>().PlayOneShot(new AudioClip { name = "door", length = 1.5f });
        // door has no subtitle file, so it is logged only when DumpSounds is on.
        Assert.Equal(on, Log.Contains("[Info   :Kaset Altyazi] Sound playing: 'door' (1.5 s)"));
    }
}
