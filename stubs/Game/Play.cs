// Stand-in for the game's own play.* package: the story's upgrades, the desk, the day, and the flash
// and title screens with their menus. Only what the plug-in patches or reads, with plain behaviour.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace play
{
    public class Upgrade : Il2CppSystem.Object
    {
        public static readonly Upgrade BOOTH_MULTITOUCH = new Upgrade_BOOTH_MULTITOUCH();
    }

    public class Upgrade_BOOTH_MULTITOUCH : Upgrade { }

    public class StoryState : Il2CppSystem.Object
    {
        /// <summary>Upgrades bought in the story; a new story owns none.</summary>
        public readonly List<Upgrade> upgrades = new();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool hasUpgrade(Upgrade upgrade) => upgrades.Contains(upgrade);
    }

    public class Settings : Il2CppSystem.Object
    {
        public string languageCode;
    }

    public class Bootstrap : Il2CppSystem.Object
    {
        public app.Rand storySeedGenRand, endlessSeedGenRand;
        public Settings settings = new();
    }

    public class Day : Il2CppSystem.Object
    {
        public int id;
        public app.Rand newsRand, borderRand, nightRand, travelerRand;
    }

    /// <summary>The game's cursor: its sprite follows pointer 0.</summary>
    public class CursorEnt : app.ent.Ent
    {
        public app.vis.Sprite sprite;

        public CursorEnt(app.vis.Sprite sprite) { this.sprite = sprite; sprite.layer = 1000; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void draw(app.ent.Drawer drawer)
        {
            sprite.hostPos = pos;
            drawer.getLayer(sprite.layer).visuals.push(sprite);
        }
    }
}

namespace play.day.booth
{
    public class DeskItem : app.ent.Ent
    {
        /// <summary>The items on the desk of the game built last, bottom first.</summary>
        public static readonly List<DeskItem> onDesk = new();

        public double w, h;
        public bool multitouchEnabled, dragging;

        public DeskItem(double x, double y, double w, double h, bool multitouchEnabled) { __hx_ctor_play_day_booth_DeskItem(this, x, y, w, h, multitouchEnabled); }

        /// <summary>The body of the constructor; an item without multitouch answers pointer 0 only.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void __hx_ctor_play_day_booth_DeskItem(DeskItem __hx_this, double x, double y, double w, double h, bool multitouchEnabled_)
        {
            __hx_this.pos.x = x; __hx_this.pos.y = y;
            __hx_this.w = w; __hx_this.h = h;
            __hx_this.multitouchEnabled = multitouchEnabled_;
            onDesk.Add(__hx_this);
        }
    }
}

namespace play.ui
{
    public class Button : app.vis.Visual
    {
        public string id;
        public app.vis.Text text;
        public app.vis.PointData pos = new(0, 0);
        public bool enabled = true, active = true;

        public Button(string id, string text, app.vis.Align align) { this.id = id; this.text = new app.vis.Text(text); }

        public void set_enabled(bool value) { enabled = value; }
    }
}

namespace play.screen
{
    public abstract class Screen : app.vis.Container
    {
        public abstract void update(app.ent.Input input);
        public abstract void draw(app.ent.Drawer drawer);
    }

    /// <summary>A column of push buttons centred on a height; a click on one goes to whenClick.</summary>
    public class Menu : app.vis.Container
    {
        public double y;
        public Action<string> whenClick;
        public global::Array centerButtons = new(0);

        public Menu(app.vis.Container parent, double y) { this.y = y; parent.addChild(this); }

        public play.ui.Button addPushButton(string id, string text, app.vis.Align align)
        {
            var b = new play.ui.Button(id, text, align);
            centerButtons.push(b);
            addChild(b);
            return b;
        }

        public play.ui.Button getButton(string id)
        {
            for (int i = 0; i < centerButtons.length; i++)
                if (centerButtons.__a[i]?.TryCast<play.ui.Button>() is { } b && b.id == id) return b;
            return null;
        }

        public void setAllButtonsActive(bool active)
        {
            for (int i = 0; i < centerButtons.length; i++) centerButtons.__a[i]!.TryCast<play.ui.Button>()!.active = active;
        }

        /// <summary>Stacks the buttons 20 px apart, centred on y and on the game's width.</summary>
        public void applyCenterY()
        {
            for (int i = 0; i < centerButtons.length; i++)
            {
                var b = centerButtons.__a[i]!.TryCast<play.ui.Button>()!;
                b.pos = new app.vis.PointData(Game.WIDTH / 2, y + (i - (centerButtons.length - 1) / 2.0) * 20);
            }
        }

        /// <summary>A click on a button: an active, enabled button still in this menu is reported.</summary>
        public void onButtonClick(play.ui.Button b)
        {
            if (b.active && b.enabled && b.parent == this) whenClick?.Invoke(b.id);
        }
    }

    /// <summary>The first screen: a fade fill for a few seconds of game time, then the title.</summary>
    public class ScreenFlash : Screen
    {
        public const double Seconds = 4;

        private readonly Game game;
        private double start = -1;
        public app.vis.Fill fadeFill;

        public ScreenFlash(Game game)
        {
            this.game = game;
            fadeFill = new app.vis.Fill(new app.vis.ColorData(0, 0, 0, 1), Game.WIDTH, Game.HEIGHT) { layer = 10000 };
        }

        public override void update(app.ent.Input input)
        {
            if (start < 0) start = input.clock.time;
            if (input.clock.time - start >= Seconds) game.gameScreen = new TitleScreen(game);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void draw(app.ent.Drawer drawer) => drawer.getLayer(fadeFill.layer).visuals.push(fadeFill);
    }

    public class TitleScreen : Screen
    {
        public Menu menu;
        public app.vis.Container container;
        public app.vis.Sprite titleSprite;

        public TitleScreen(Game game) { __hx_ctor_play_screen_TitleScreen(this, game); }

        /// <summary>The body of the constructor: the title picture, the stock menu and the title music.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void __hx_ctor_play_screen_TitleScreen(TitleScreen __hx_this, Game game)
        {
            __hx_this.container = new app.vis.Container();
            __hx_this.addChild(__hx_this.container);
            __hx_this.titleSprite = new app.vis.Sprite(Game.Blank(200, 60));
            __hx_this.container.addChild(__hx_this.titleSprite);
            __hx_this.menu = new Menu(__hx_this.container, Game.HEIGHT * 0.6);
            __hx_this.menu.whenClick = __hx_this.menu_onClick;
            __hx_this.menu.addPushButton("story", "STORY", app.vis.Align.CENTER);
            __hx_this.menu.addPushButton("endless", "ENDLESS", app.vis.Align.CENTER);
            __hx_this.menu.addPushButton("settings", "SETTINGS", app.vis.Align.CENTER);
            __hx_this.menu.applyCenterY();
            game.gameParams.platform.audio.play("title");
        }

        /// <summary>A stock button: the stand-in has no story to start, so it only logs.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void menu_onClick(string id) => Console.WriteLine("[Game] menu click " + id);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void update(app.ent.Input input) { }

        public override void draw(app.ent.Drawer drawer)
        {
            if (titleSprite.visible) drawer.getLayer(titleSprite.layer).visuals.push(titleSprite);
        }
    }
}
