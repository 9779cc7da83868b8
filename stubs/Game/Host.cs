// Stand-in for the game's host layer (the global types of the IL2CPP game): the Unity component
// that runs the game each frame, the game itself and its parameters, and the haxe Array.
using System;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

/// <summary>A haxe Array: length items at the front of __a.</summary>
public class Array : Il2CppSystem.Object
{
    public int length;
    public Il2CppArrayBase<Il2CppSystem.Object> __a;

    public Array(int length) { this.length = length; __a = new(length); }

    public int push(Il2CppSystem.Object x)
    {
        __a.Grow(length + 1);
        __a[length] = x;
        return ++length;
    }
}

public class GameParams : Il2CppSystem.Object
{
    public app.plat.Platform platform;
    public string commandLine;
    /// <summary>A boxed Int32, or null for a random game.</summary>
    public Il2CppSystem.Object seed;
    public bool allowPhoneTabletPlatformChange;

    public GameParams(app.plat.Platform platform, string commandLine, Il2CppSystem.Object seed, Il2CppSystem.Object demo, Il2CppSystem.Object allowPhoneTabletPlatformChange)
    {
        this.platform = platform; this.commandLine = commandLine; this.seed = seed;
        this.allowPhoneTabletPlatformChange = allowPhoneTabletPlatformChange?.Unbox<bool>() ?? false;
    }
}

/// <summary>The game's interface wrapper: it points at the Game it was made from.</summary>
public class IGame : Il2CppSystem.Object
{
    public IGame(IntPtr ptr) : base(ptr) { }
}

public class Game : Il2CppSystem.Object
{
    public const int WIDTH = 570, HEIGHT = 320;

    public GameParams gameParams;
    public play.Day day = new();
    public play.Bootstrap bootstrap = new();
    public play.StoryState story = new();
    public play.screen.Screen gameScreen;
    public play.CursorEnt cursor = new(new app.vis.Sprite(Blank(11, 17)));

    /// <summary>Seeds every generator from the params (a random seed when none), reads the day from
    /// the save, lays out the desk and starts on the flash screen.</summary>
    public Game(GameParams gp)
    {
        gameParams = gp;
        int seed = gp.seed?.Unbox<int>() ?? new Random().Next();
        day.newsRand = new app.Rand(seed); day.borderRand = new app.Rand(seed + 1);
        day.nightRand = new app.Rand(seed + 2); day.travelerRand = new app.Rand(seed + 3);
        bootstrap.storySeedGenRand = new app.Rand(seed + 4); bootstrap.endlessSeedGenRand = new app.Rand(seed + 5);
        bootstrap.settings.languageCode = CultureInfo.CurrentUICulture.Name;
        day.id = int.TryParse(gp.platform.disk.getPersistentString("save"), out var id) ? id : 1;
        play.day.booth.DeskItem.onDesk.Clear();
        bool multitouch = story.hasUpgrade(play.Upgrade.BOOTH_MULTITOUCH);
        new play.day.booth.DeskItem(120, 150, 60, 40, multitouch);   // the passport
        new play.day.booth.DeskItem(300, 160, 50, 70, multitouch);   // the entry ticket
        new play.day.booth.DeskItem(420, 140, 80, 50, multitouch);   // the rule book
        gameScreen = new play.screen.ScreenFlash(this);
    }

    public int width() => WIDTH;
    public int height() => HEIGHT;

    /// <summary>A transparent picture of the given size.</summary>
    public static app.vis.PartData Blank(int w, int h)
        => new(new app.vis.Image(w, h, app.vis.Alloc.EXISTING(haxe.io.Bytes.ofData(new byte[w * h * 4]))), new app.vis.Rect(0, 0, w, h));
}

/// <summary>The game's Unity component: it owns the game and runs one step of it each frame.</summary>
public class HostUnity : UnityEngine.MonoBehaviour
{
    public IGame game;
    public GameParams gameParams;
    public app.ent.Input input;
    public app.ent.HostState hostState = new();
    public UnityPlatformDisk platformDisk;
    public UnityPlatformAudio platformAudio = new();

    public HostUnity(IntPtr ptr) : base(ptr) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        Steamworks.CallbackDispatcher.RunFrame(false);
        WriteHostState();
        input.update(hostState);
        var g = game.TryCast<Game>()!;
        var p0 = input.pointers.__a[0]!.TryCast<app.ent.Pointer>()!;
        g.cursor.pos = new app.vis.PointData(p0.pos.x, p0.pos.y);
        g.gameScreen.update(input);
        var drawer = new app.ent.Drawer();
        g.gameScreen.draw(drawer);
        g.cursor.draw(drawer);
    }

    /// <summary>The mouse into host pointer 0 (letterboxed into game coordinates), a pressed key into
    /// key 0; with no touch screen the other pointers are up.</summary>
    private void WriteHostState()
    {
        for (int i = 1; i < hostState.hostPointers.length; i++)
            if (hostState.hostPointers.__a[i]?.TryCast<app.ent.HostPointer>() is { } touch) touch.down = false;
        var hp = hostState.hostPointers.__a[0]?.TryCast<app.ent.HostPointer>();
        if (hp == null) hostState.hostPointers.__a[0] = hp = new app.ent.HostPointer(0);
        var g = game.TryCast<Game>()!;
        float w = g.width(), h = g.height(), sw = UnityEngine.Screen.width, sh = UnityEngine.Screen.height;
        float scale = Math.Min(sw / w, sh / h);
        var m = UnityEngine.Input.mousePosition;
        hp.worldPos = new app.vis.PointData((m.x - (sw - w * scale) / 2) / scale, (sh - m.y - (sh - h * scale) / 2) / scale);
        hp.down = UnityEngine.Input.GetMouseButton(0) || UnityEngine.Input.GetMouseButtonDown(0);
        for (int i = 0; i < hostState.keyDowns.length; i++)
            hostState.keyDowns.__a[i] = new Il2CppSystem.Boolean { m_value = i == 0 && UnityEngine.Input.anyKeyDown }.BoxIl2CppObject();
    }

    /// <summary>Saves as files: name.sav in the save folder.</summary>
    public class UnityPlatformDisk : app.plat.PlatformDisk
    {
        private readonly string folder;

        public UnityPlatformDisk(string folder) { this.folder = folder; }

        public string ToSaveFilepath(string name) => Path.Combine(folder, name + ".sav");

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override string getPersistentString(string name)
        {
            var path = ToSaveFilepath(name);
            return File.Exists(path) ? File.ReadAllText(path) : null;
        }

        /// <summary>A null value removes the save.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void setPersistentString(string name, string value)
        {
            var path = ToSaveFilepath(name);
            if (value == null) { File.Delete(path); return; }
            Directory.CreateDirectory(folder);
            File.WriteAllText(path, value);
        }
    }

    /// <summary>Sounds by id; there is no audio device, so a sound plays until it is stopped.</summary>
    public class UnityPlatformAudio : app.plat.PlatformAudio
    {
        private int nextId = 1;
        public Il2CppSystem.Collections.Generic.Dictionary<int, UnityEngine.AudioSource> playingSources = new();

        public override int play(string name)
        {
            playingSources[nextId] = new UnityEngine.AudioSource(IntPtr.Zero);
            return nextId++;
        }

        public override void stop(int id) => playingSources.Remove(id);
    }
}
