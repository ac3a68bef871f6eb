/*
 * Shows a live game map around one watched character and streams it as pictures. Watch drains the
 * link's packets each frame, and Handle turns them into changes to the table of other characters:
 * spawns, steps, jumps, dashes, poses, blows, casts, status words and ground items. UpdateOthers
 * then advances queued moves, UpdateCamera eases the view, and Draw composes tiles, map pictures,
 * 3D models, effects, flights and name lines into one render target. The render target's pixels
 * are read back and handed to Frames. Every timed thing is measured against _time, which Watch
 * sets once per frame before any update or drawing. Textures, models, parsed files and name
 * pictures are cached for the life of the object, and Dispose releases them.
 */
using System.Diagnostics;
using ZALBENEX;
using XDev = Microsoft.Xna.Framework.Graphics.GraphicsDevice;
using XTex = Microsoft.Xna.Framework.Graphics.Texture2D;
using XVert = Microsoft.Xna.Framework.Graphics.VertexPositionTexture;
using XColor = Microsoft.Xna.Framework.Color;
using XVector2 = Microsoft.Xna.Framework.Vector2;
using Vector2 = System.Numerics.Vector2;
using Vector3 = Microsoft.Xna.Framework.Vector3;
using Matrix = Microsoft.Xna.Framework.Matrix;
using MathHelper = Microsoft.Xna.Framework.MathHelper;
using Rectangle = Microsoft.Xna.Framework.Rectangle;
using SpriteSortMode = Microsoft.Xna.Framework.Graphics.SpriteSortMode;
using BlendState = Microsoft.Xna.Framework.Graphics.BlendState;
using SamplerState = Microsoft.Xna.Framework.Graphics.SamplerState;
using DepthStencilState = Microsoft.Xna.Framework.Graphics.DepthStencilState;
using RasterizerState = Microsoft.Xna.Framework.Graphics.RasterizerState;
using SurfaceFormat = Microsoft.Xna.Framework.Graphics.SurfaceFormat;
using DepthFormat = Microsoft.Xna.Framework.Graphics.DepthFormat;
using PrimitiveType = Microsoft.Xna.Framework.Graphics.PrimitiveType;
using ClearOptions = Microsoft.Xna.Framework.Graphics.ClearOptions;

namespace TerrainHost;

// The watching: the map under a live character, heard, read and redrawn.
internal sealed class Scene : IDisposable {
  /// <summary>
  /// Motion numbers passed to Role.Frames and Role.Pose; a walk alternates between 110 and 111 in
  /// StartStep, and 130 is the jump whose arc JumpLift draws.
  /// </summary>
  const int ActionJump = 130, ActionWalk = 110;
  /// <summary>
  /// A bit of Other.Flags; when it is set, StartStep and JumpFrameMs halve the time of each frame.
  /// </summary>
  const uint FlagCyclone = 0x800000;
  /// <summary>
  /// CameraGoal spreads the watched character's move from one cell to the next over this many
  /// seconds.
  /// </summary>
  const double ServerStepSeconds = 1;
  readonly Options _o;
  readonly XDev _dev;
  readonly Microsoft.Xna.Framework.Game _game;
  readonly Microsoft.Xna.Framework.Graphics.SpriteBatch _batch;
  readonly Microsoft.Xna.Framework.Graphics.BasicEffect _fx;
  /// <summary>
  /// _rt and _pixels are replaced together by FitLoginWindow, so _pixels always holds width times
  /// height times four bytes for GetData to fill.
  /// </summary>
  Microsoft.Xna.Framework.Graphics.RenderTarget2D _rt;
  byte[] _pixels;

  readonly GameFiles _files;
  readonly RoleTables _tables;
  /// <summary>
  /// Keyed by entity id; the watched character never enters it, since Spawn skips his id and Handle
  /// returns early for his messages.
  /// </summary>
  readonly Dictionary<uint, Other> _others = new();
  /// <summary>
  /// Models keyed by a text naming mesh, hair, gear and stance; a null value remembers a failed
  /// load so it is not tried again.
  /// </summary>
  readonly Dictionary<string, Role?> _looks = new();
  /// <summary>
  /// Path to texture and the frame number it was last asked for, which TrimTextures uses to choose
  /// what to drop; a failed load is held as null.
  /// </summary>
  readonly Dictionary<string, (XTex? tex, int last)> _textures = new();
  /// <summary>
  /// Parsed .ani files by path, ignoring case: section, then key, then value.
  /// </summary>
  readonly Dictionary<string, Dictionary<string, Dictionary<string, string>>> _anis = new(StringComparer.OrdinalIgnoreCase);
  readonly EffectBook _book;
  readonly GearBook _gear;
  readonly HitBook _hits;
  readonly GdiText? _text = GdiText.TryCreate("Arial", -12, 400, false);     // the name font
  /// <summary>
  /// One rendered name picture per name and colour style; NameTexture empties it whole once it
  /// holds over 500.
  /// </summary>
  readonly Dictionary<(string, NameStyle), XTex?> _names = new();
  /// <summary>
  /// The clock second a fade began, or -1 while that fade is not running.
  /// </summary>
  double _fadeOut = -1, _fadeIn = -1;
  const double FadeSeconds = 0.5;
  XTex? _black;
  /// <summary>
  /// Packets from the watched character's far move onward, kept back while the screen darkens and
  /// replayed once it is black.
  /// </summary>
  readonly List<Packet> _held = new();
  readonly List<Packet> _drained = new();                         // the packets that ended a read
  GameMap? _map;
  uint _mapId;
  /// <summary>
  /// _time is the clock second of the frame being made; the ms sums, counts and gaps are timing
  /// figures that Watch logs and resets every 20 seconds.
  /// </summary>
  double _time, _loggedAt, _msDraw, _msRead, _msWrite, _lastDone, _gapMax;
  int _frame, _timed, _gapsLong;
  readonly List<EffectRun> _mapFx = new();                     // the map's 3D effects, always alive
  readonly List<EffectRun> _groundFx = new();                  // terrain waves, kept
  readonly List<Flight> _flights = new();
  /// <summary>
  /// Bow shots waiting for their launch second; LaunchShots fires each one once _time reaches it.
  /// </summary>
  readonly List<(uint Attacker, uint Target, double At)> _shots = new();
  /// <summary>
  /// Rows of each .tme file read so far; a file that cannot be read is held as an empty list so it
  /// is read only once.
  /// </summary>
  readonly Dictionary<string, List<(string Name, int Start, int Spread, int Ms)>> _tmes = new(StringComparer.OrdinalIgnoreCase);
  readonly Dictionary<uint, List<MapPicture>> _fixtures = new();  // a placed NPC's scenes
  /// <summary>
  /// 401 is the first of the four swings NextSwing cycles; 320, 461 and 310 are the hurt, big hurt
  /// and block motions Blow plays; 330 is the held fall.
  /// </summary>
  const int ActionAttack = 401, ActionHurt = 320, ActionHurtBig = 461, ActionBlock = 310, ActionFall = 330;
  int _fxLogged;
  /// <summary>
  /// The 25 ms tick at which homing flights step and flying height rises or sinks.
  /// </summary>
  const double GameStep = 0.025;
  int _gearLogged;
  int _lookLogged, _groundLogged, _shotsLogged, _blowsLogged, _sparksLogged;
  /// <summary>
  /// Every arrow takes 0.2 s from bow to target, whatever the distance.
  /// </summary>
  const double ArrowSeconds = 200 / 1000.0;
  /// <summary>
  /// Added to the yaw that StepFlight computes, for arrow models only.
  /// </summary>
  const float ArrowTurn = MathF.PI / 2;
  int _iconsNoted;
  byte[]? _iconTable;
  readonly Dictionary<uint, string[]> _iconFrames = new();
  /// <summary>
  /// Ground item id to its icon key and cell, drawn by DrawGround.
  /// </summary>
  readonly Dictionary<uint, (uint Icon, int X, int Y)> _ground = new();
  /// <summary>
  /// The ground effect runs each trap added, so they can be taken out of _groundFx again when the
  /// trap changes or goes.
  /// </summary>
  readonly Dictionary<uint, List<EffectRun>> _traps = new();
  byte[]? _mapMagicIni;
  int _trapsNoted;
  /// <summary>
  /// CameraLag is the time constant, in seconds, of the camera's exponential ease toward its goal.
  /// </summary>
  const float ShadowScale = 1.5f, ShadowStrength = 0.7f, CameraLag = 0.35f;
  const double PokeSeconds = 20;           // self-poke so far-away characters keep coming
  /// <summary>
  /// Others farther than this many cells from the watched cell, counted as the larger of the two
  /// axis distances, are dropped by UpdateOthers.
  /// </summary>
  const int ForgetCells = 24;
  const string ShadowPicture = "data/pic/Shadow/simpleShadow.dds";
  bool _shadowNoted;
  /// <summary>
  /// The second of the next test action from the options; the first comes 5 s into the watch.
  /// </summary>
  double _nextTestCast = 5;
  /// <summary>
  /// What the last frame drew, with screen feet and model box, logged when the test picture is
  /// saved.
  /// </summary>
  readonly List<(string Name, float X, float Y, Rectangle Box)> _drawn = new();
  byte[]? _npcExIni;
  int _npcNoted;
  byte[]? _terrainNpcIni;
  readonly Dictionary<uint, string> _guildNames = new();
  readonly Dictionary<string, XTex?> _guildLines = new();
  readonly HashSet<string> _fxNoted = new();
  string? _clanLeader;                       // the clan leader's rank title, from ini/Cn_Res.ini
  string? _boothSuffix;                      // from ini/StrRes.ini 100124
  int? _nameTop;                                // the empty rows above a name, as the pen puts the text
  Dictionary<int, string>? _rankTitles;         // ini/synmembertitle.ini [Type0]
  int _clansLogged;
  /// <summary>
  /// Pixels above the name line at which the guild line and the clan line sit.
  /// </summary>
  const int GuildAbove = 26, ClanAbove = 46;
  /// <summary>
  /// A trail end that jumps more than this many screen pixels in one frame starts its trail afresh
  /// instead of drawing a long streak.
  /// </summary>
  const float TrailBreak = 150;
  int _stepsLogged;

  int _jumpsLogged;
  const int DashMessage = 156;
  const int ActionDash = 915;         // the teleport: 915..917
  const int ActionAfterDash = 300;    // his hands drop to his sides when he lands

  /// <summary>
  /// A dash leaves up to three tinted copies, each lasting 5 s at 48% opacity.
  /// </summary>
  const int GhostsKept = 3;
  const double GhostSeconds = 5;
  const float GhostAlpha = 0.48f;
  static readonly Vector3 GhostTint = new Vector3(24, 55, 236) / 255;

  /// <summary>
  /// Names are drawn this many pixels above a character's feet, less the empty rows above the
  /// font's letters.
  /// </summary>
  const int NameAbove = 126;

  /// <summary>
  /// The watched character's cell, from his sign-in position, jumps and far moves.
  /// </summary>
  int _hx, _hy;
  Vector2 _cam, _segFrom, _segTo;        // the segment being walked
  double _segStart;
  /// <summary>
  /// While false, the next UpdateCamera snaps straight onto the watched cell instead of easing.
  /// </summary>
  bool _camSet;

  /// <summary>
  /// Loads the game files, tables and effect books first, then makes the graphics device; the
  /// device needs a Game that has run one frame, so that order is kept.
  /// </summary>
  public Scene(Options o, nint window)
  {
    _o = o;
    _files = new GameFiles(o.Game);
    // Files not found directly are looked for in the game's packs.
    _files.Fallback = ClPacks.Open(o.Game);
    _tables = new RoleTables(_files, true);
    _book = new EffectBook(_tables, _files);
    Log.Line($"effects: {_tables.Index?.Effects.Count ?? 0} in the game's list, {_book.Status.Count} status lines, {_book.Magic.Count} skill sections");
    _gear = new GearBook(_files);
    Log.Line($"gear effects: {_gear.Count} table lines");
    _hits = new HitBook(_files);
    Log.Line($"hit sparks: {_hits.Count} weapon kinds, {_hits.Delays} delay rows");
    // npc.ini's zero-padded sections also answer to their plain numbers
    var npcs = _tables.Part("ini/npc.ini");
    // For example "NpcType012" gives Substring(7) "012", parsed as 12, so the same section is also
    // found as "NpcType12"; TryAdd keeps a plain section that already exists, and ToList lets the
    // dictionary grow during the loop.
    foreach (var key in npcs.Keys.Where(k => k.StartsWith("NpcType0") && k.Length > 8).ToList())
      npcs.TryAdd("NpcType" + int.Parse(key.Substring(7)), npcs[key]);
    // DesktopGL makes a device only on the SDL window of a Game that has started, so one is
    // started first; its window, sized as the pictures, is the one --show shows.
    _game = new Microsoft.Xna.Framework.Game();
    // The manager is not stored; it is kept only through the Game it is attached to, with the back
    // buffer sized as the pictures.
    _ = new Microsoft.Xna.Framework.GraphicsDeviceManager(_game) { PreferredBackBufferWidth = o.Width, PreferredBackBufferHeight = o.Height };
    _game.RunOneFrame();
    // The device draws into the window handle given, with a 24-bit depth buffer that the 3D models
    // depth-test against.
    _dev = new XDev(Microsoft.Xna.Framework.Graphics.GraphicsAdapter.DefaultAdapter, Microsoft.Xna.Framework.Graphics.GraphicsProfile.HiDef,
      new Microsoft.Xna.Framework.Graphics.PresentationParameters { BackBufferWidth = o.Width, BackBufferHeight = o.Height, DeviceWindowHandle = window, DepthStencilFormat = DepthFormat.Depth24, IsFullScreen = false });
    Log.Line("drawing on " + _dev.Adapter.Description);
    _batch = new Microsoft.Xna.Framework.Graphics.SpriteBatch(_dev);
    _fx = new Microsoft.Xna.Framework.Graphics.BasicEffect(_dev) { TextureEnabled = true, LightingEnabled = false, VertexColorEnabled = false };
    // Every frame is drawn here rather than to the back buffer, so its pixels can be read back
    // with GetData.
    _rt = new Microsoft.Xna.Framework.Graphics.RenderTarget2D(_dev, o.Width, o.Height, false, SurfaceFormat.Color, DepthFormat.Depth24);
    // Four bytes a pixel, matching SurfaceFormat.Color.
    _pixels = new byte[o.Width * o.Height * 4];
  }

  /// <summary>
  /// Runs the frame loop until Host.Stopping gives a reason, the link closes or the test picture is
  /// saved, and returns that reason as text.
  /// </summary>
  public string Watch(Link link, Frames frames, ref bool consumerSeen, Stopwatch started)
  {
    // Each watch starts empty apart from the model and picture caches, with no fade under way.
    _others.Clear(); _groundFx.Clear(); _flights.Clear(); _shots.Clear(); _traps.Clear(); _ground.Clear();
    // Takes the scenery of terrain NPCs off the map; ToList is needed because Unfix removes from
    // _fixtures.
    foreach (uint id in _fixtures.Keys.ToList()) Unfix(id);
    _held.Clear(); _fadeOut = _fadeIn = -1;
    _hx = link.X; _hy = link.Y;
    _camSet = false;
    // A map already loaded with the same id is kept as it is, with its scenery and effects.
    LoadMap(link.MapId);
    // Packets that came before the loop are applied at once, with no fade.
    foreach (var p in link.Early) Handle(p, link.HeroId);
    var clock = Stopwatch.StartNew();
    // frameMs is the time one frame may take, for example 40 ms at 25 frames a second; due is when
    // the next frame should be finished, and poked is when the surroundings were last asked for.
    double frameMs = 1000.0 / _o.Fps, last = 0, due = 0, poked = 0;
    bool paused = false;
    while (true)
    {
      string? stop = Host.Stopping(frames, ref consumerSeen, started, _o);
      if (stop != null) return stop;
      if (link.Closed != null) return "the connection closed";
      _drained.Clear();
      while (link.Inbox.TryTake(out var packet)) _drained.Add(packet);
      // a far move of the watched character: fade out, and hold his packets until it is dark
      int cut = _fadeOut >= 0 ? 0 : _drained.FindIndex(p => IsMyTeleport(p, link.HeroId));
      while (cut > 0 && IsRemoval(_drained[cut - 1])) cut--;
      // Only the first far move starts a fade; later ones during it are simply held.
      if (cut >= 0 && _fadeOut < 0) _fadeOut = clock.Elapsed.TotalSeconds;
      // Packets before cut are applied now; cut and everything after it wait in _held.
      for (int i = 0; i < _drained.Count; i++)
        if (cut >= 0 && i >= cut) _held.Add(_drained[i]);
        else Handle(_drained[i], link.HeroId);
      // After 0.5 s of fading out the held packets are replayed in order, which loads the new map
      // and clears the old one's characters, and the fade-in begins.
      if (_fadeOut >= 0 && clock.Elapsed.TotalSeconds - _fadeOut >= FadeSeconds)
      {
        Log.Line($"far move: faded out, {_held.Count} packets held, now at the new spot");
        foreach (var p in _held) Handle(p, link.HeroId);
        _held.Clear();
        _fadeOut = -1;
        _fadeIn = clock.Elapsed.TotalSeconds;
      }
      // The request is sent every 20 s even while paused, as it comes before the pause check.
      if (clock.Elapsed.TotalSeconds - poked >= PokeSeconds)
      {
        poked = clock.Elapsed.TotalSeconds;
        link.Send(SignIn.Action(link.HeroId, SignIn.GetSurroundings));
      }
      // While paused nothing is drawn; last and due are reset so that when drawing resumes dt
      // leaves the pause out and the schedule does not rush to catch up, and _lastDone 0 keeps the
      // pause out of the gap figures.
      if (frames.Paused)
      {
        if (!paused) Log.Line("paused: a sign-in or the loading runs");
        paused = true;
        Thread.Sleep(50);
        // Keeps the window's message queue served while the thread sleeps between frames.
        System.Windows.Forms.Application.DoEvents();
        last = clock.Elapsed.TotalSeconds;
        due = clock.Elapsed.TotalMilliseconds;
        _lastDone = 0;
        continue;
      }
      if (paused) Log.Line("drawing again: the sign-in ended without entering the game");
      paused = false;
      // dt is the time since the previous drawn frame; only the camera ease uses it.
      double now = clock.Elapsed.TotalSeconds, dt = now - last;
      last = now;
      _time = now;
      double t0 = clock.Elapsed.TotalMilliseconds;
      // The picture size follows what Frames asks for before anything is drawn, so this frame
      // already has the new size.
      FitLoginWindow(frames);
      UpdateOthers();
      UpdateCamera(dt);
      // Draw and DrawFade both paint into the render target; unsetting it afterwards lets GetData
      // read it and Present draw it.
      _dev.SetRenderTarget(_rt);
      Draw();
      DrawFade();
      _dev.SetRenderTarget(null);
      double t1 = clock.Elapsed.TotalMilliseconds;
      // t1 to t2 times the read-back of the pixels, and t2 to t3 the hand-over to Frames.
      _rt.GetData(_pixels);
      double t2 = clock.Elapsed.TotalMilliseconds;
      frames.Write(_pixels, _o.Width, _o.Height);
      double t3 = clock.Elapsed.TotalMilliseconds;
      _msDraw += t1 - t0; _msRead += t2 - t1; _msWrite += t3 - t2; _timed++;
      // The gap between one hand-over and the next; at 25 frames a second, a gap over 60 ms counts
      // as long.
      if (_lastDone > 0)
      {
        double gap = t3 - _lastDone;
        _gapMax = Math.Max(_gapMax, gap);
        if (gap > frameMs * 1.5) _gapsLong++;
      }
      _lastDone = t3;
      if (_o.Show) Present();
      // The test picture is saved once the clock reaches ShotAfter, which TestCast may bring
      // forward, and then the watch ends.
      if (_o.ShotPath.Length > 0 && now >= _o.ShotAfter)
      {
        using (var file = File.Create(_o.ShotPath)) _rt.SaveAsPng(file, _o.Width, _o.Height);
        Log.Line($"picture saved: {_o.ShotPath}; camera at {_hx},{_hy}; {_others.Count} in view ({_others.Values.Count(o => o.Npc)} NPCs)");
        foreach (var (name, x, y, box) in _drawn)
          Log.Line($"  on the picture: '{name}' feet {x:0},{y:0}, model {box.Left},{box.Top} to {box.Right},{box.Bottom}");
        return "the test picture was taken";
      }
      // Figures are logged on the first frame and then every 20 s; n is at least 1 so an empty
      // period does not divide by zero.
      if (now - _loggedAt >= 20 || _frame == 0)
      {
        int n = Math.Max(1, _timed);
        Log.Line($"frame {_frame}: watcher at {_hx},{_hy}, {_others.Count} in view, {_textures.Count} pictures held"
          + (_frame == 0 ? "" : $"; {_timed / (now - _loggedAt):0.0} a second, ms each: draw {_msDraw / n:0.0}, read {_msRead / n:0.0}, hand over {_msWrite / n:0.0}; " + $"longest gap {_gapMax:0} ms, {_gapsLong} gaps over {frameMs * 1.5:0} ms"));
        _loggedAt = now;
        _msDraw = 0; _msRead = 0; _msWrite = 0; _timed = 0; _gapMax = 0; _gapsLong = 0;
      }
      _frame++;
      // Trimmed after drawing, so textures asked for this frame carry the current frame number and
      // are kept.
      TrimTextures();
      System.Windows.Forms.Application.DoEvents();
      // due advances by one frame time each frame: with due at 1000 ms and the clock at 970 the
      // thread sleeps 30 ms; when more than 500 ms behind, the schedule restarts from now instead
      // of running frames back to back.
      due += frameMs;
      double wait = due - clock.Elapsed.TotalMilliseconds;
      if (wait > 1) Thread.Sleep((int)wait);
      else if (wait < -500) due = clock.Elapsed.TotalMilliseconds;
    }
  }

  /// <summary>
  /// Resizes to Frames.Wanted when set, otherwise to its Capacity; the old target is disposed, a
  /// new target and buffer made, and the options updated so Draw, DrawFade and Write use the new
  /// size.
  /// </summary>
  void FitLoginWindow(Frames frames)
  {
    var (w, h) = frames.Wanted ?? frames.Capacity;
    if (w == _o.Width && h == _o.Height) return;
    Log.Line($"picture size {_o.Width}x{_o.Height} -> {w}x{h} (the login window's size)");
    _rt.Dispose();
    _rt = new Microsoft.Xna.Framework.Graphics.RenderTarget2D(_dev, w, h, false, SurfaceFormat.Color, DepthFormat.Depth24);
    _pixels = new byte[w * h * 4];
    _o.Width = w;
    _o.Height = h;
  }

  /// <summary>
  /// The far move of the watched character: packet 10010 whose entity at 4 is him and whose kind at
  /// 20 is Teleport, with 28 bytes so Handle can read the new cell at 24 and 26.
  /// </summary>
  bool IsMyTeleport(Packet p, uint me) => p.Id == 10010 && p.Data.Length >= 28 && U32(p.Data, 4) == me && U16(p.Data, 20) == SignIn.Teleport;

  /// <summary>
  /// A removal of any entity; 24 bytes are enough to read the kind at 20.
  /// </summary>
  bool IsRemoval(Packet p) => p.Id == 10010 && p.Data.Length >= 24
    && U16(p.Data, 20) == SignIn.RemoveEntity;

  void DrawFade()
  {
    // The darkness is the larger of the fade-out, which rises from 0 to 1 over 0.5 s, and the
    // fade-in, which falls from 1 to 0; 0.2 s into a fade-in gives 0.6, an alpha of 153.
    double a = 0;
    if (_fadeOut >= 0) a = (_time - _fadeOut) / FadeSeconds;
    if (_fadeIn >= 0) a = Math.Max(a, 1 - (_time - _fadeIn) / FadeSeconds);
    // A finished fade-in ends here, after its last value was taken.
    if (_fadeIn >= 0 && _time - _fadeIn >= FadeSeconds) _fadeIn = -1;
    a = Math.Clamp(a, 0, 1);
    if (a <= 0) return;
    // A one-pixel black texture, made on first use and stretched over the whole picture.
    if (_black == null)
    {
      _black = new XTex(_dev, 1, 1);
      _black.SetData(new[] { XColor.Black });
    }
    _batch.Begin(SpriteSortMode.Deferred, BlendState.NonPremultiplied);
    _batch.Draw(_black, new Rectangle(0, 0, _o.Width, _o.Height), new XColor(255, 255, 255, (int)(a * 255)));
    _batch.End();
  }

  /// <summary>
  /// Copies the render target to the back buffer and shows it; Watch calls it only with the show
  /// option.
  /// </summary>
  void Present()
  {
    _batch.Begin();
    _batch.Draw(_rt, XVector2.Zero, XColor.White);
    _batch.End();
    _dev.Present();
  }

  /// <summary>
  /// Loads the map by id and restarts its own 3D effects at the current time; a repeat of the
  /// loaded id does nothing.
  /// </summary>
  void LoadMap(uint id)
  {
    if (_map != null && _mapId == id) return;
    _map = GameMap.Load(_files, id);
    _mapId = id;
    _mapFx.Clear();
    foreach (var (name, x, y) in _map.Effects)
    {
      var def = _book.Def(name);
      if (def != null)
      {
        // Turns the effect's stored world pixel into the map's drawing pixel by taking off 32 per
        // cell of width and 16 per cell of height and adding half the map's pixel size.
        var at = new Vector2(x - 32f * _map.Width + _map.PixelW / 2f, y - 16f * _map.Height + _map.PixelH / 2f);
        // Keep makes each map effect loop for as long as the map is shown.
        _mapFx.Add(new EffectRun { Def = def, Start = _time, At = at, Keep = true });
        // The cell is worked out only for the log, 16 pixels up to match the feet offset that Spot
        // adds.
        var (cx, cy) = _map.PixelToCell(at.X, at.Y - 16);
        Log.Line($"map {id}: its 3D effect '{name}' at world pixel {x},{y} (cell {cx},{cy})");
      }
      else Log.Line($"map {id}: its 3D effect '{name}' is not in the effect list");
    }
    Log.Line($"map {id}: {_map.Width}x{_map.Height} cells, {_map.Pictures.Count} pictures, {_mapFx.Count} 3D effects, "
      + (_map.Layers.Count == 0 ? "no background layer" : $"{_map.Layers.Count} background layer(s) " + string.Join(" ", _map.Layers.Select(l => $"{l.GridW}x{l.GridH}@{l.SpeedX}/{l.SpeedY}")))
      + (_map.Notes.Count == 0 ? "" : " | " + string.Join(" | ", _map.Notes)));
  }

  /// <summary>
  /// Applies one packet by its id; me is the watched character, so his own messages are treated
  /// apart, and ids not listed are passed over.
  /// </summary>
  void Handle(Packet p, uint me)
  {
    byte[] b = p.Data;
    switch (p.Id)
    {
      case 10014: Spawn(b, me); return;
      // The two NPC spawn packets differ in where the cell sits, at 12 or at 20; SpawnNpc reads
      // the rest relative to it.
      case 2030: SpawnNpc(b, 12); return;
      case 1109: SpawnNpc(b, 20); return;
      case 1101:
        // Kind 1 to 3 at 18 is a ground item; any other kind goes to Trap, which acts only on 10
        // and 12.
        if (b.Length >= 20 && U16(b, 18) is >= 1 and <= 3) { GroundItem(b); return; }
        if (b.Length >= 20) Trap(b);
        return;
      case 10005:
        // A step: the mover at 8, the direction at 4 taken modulo 8, and a run unless the word at
        // 12 is present and 0; the watched character's own steps are passed over, as the camera
        // follows only his jumps.
        if (b.Length >= 12 && U32(b, 8) != me)
          Step(U32(b, 8), (int)(U32(b, 4) % 8), b.Length < 16 || U32(b, 12) != 0);
        return;
      case 10010:
      {
        // sub-messages: 86 teleport, 135 remove, 137 jump, 92 level up, 156 dash, 79 turn, 81 pose
        if (b.Length < 24) return;
        // The sub-message kind at 20 and the entity at 4 are shared by every kind.
        ushort kind = U16(b, 20);
        uint who = U32(b, 4);
        if (who == me)
        {
          if (kind == SignIn.Jump)
          {
            // The camera's segment restarts from where its goal is right now, so a jump that comes
            // mid-ease carries on smoothly.
            _segFrom = CameraGoal();
            _hx = U16(b, 8); _hy = U16(b, 10);
            _segTo = Spot(_hx, _hy);
            _segStart = _time;
          }
          else if (kind == SignIn.Teleport && b.Length >= 28)
          {
            // A far move to a new map or spot: everything tied to the old place is cleared and the
            // camera snaps on the next UpdateCamera.
            LoadMap(U32(b, 8));
            _others.Clear(); _groundFx.Clear(); _flights.Clear(); _shots.Clear(); _traps.Clear(); _ground.Clear();
            foreach (uint id in _fixtures.Keys.ToList()) Unfix(id);
            _hx = U16(b, 24); _hy = U16(b, 26);
            _camSet = false;
          }
          return;
        }
        // A removal also takes away the entity's terrain scenery and any ground item under that
        // id.
        if (kind == SignIn.RemoveEntity) { _others.Remove(who); Unfix(who); _ground.Remove(who); return; }
        if (kind == 92 && _others.TryGetValue(who, out var leveled)) { Play(leveled, "LevelUp"); return; }
        if (kind == SignIn.Jump)
        {
          // The start cell at 24 and 26 is read only from a 28-byte packet; 0 tells StartJump
          // there is none.
          Jump(who, U16(b, 8), U16(b, 10), b.Length < 28 ? 0 : U16(b, 24), b.Length < 28 ? 0 : U16(b, 26));
          return;
        }
        // The dash's target cell comes only with 28 bytes; a shorter dash is passed over.
        if (kind == DashMessage) { if (b.Length >= 28) Dash(who, U16(b, 24), U16(b, 26)); return; }
        // A turn keeps the low three bits of the word at 22 as the facing.
        if (kind == 79 && _others.TryGetValue(who, out var turned)) { turned.Facing = U16(b, 22) & 7; return; }
        // The pose is queued behind any moves so it shows when they are done.
        if (kind == SignIn.ChangeAction && _others.TryGetValue(who, out var posing))
        {
          int face = U16(b, 22) & 7;
          ushort pose = U16(b, 8);
          Queue(posing, () =>
          {
            posing.Facing = face;
            SetPose(posing, pose);
            // _jumpsLogged is shared by the jump, pose and dash logs, so together they log at most
            // 20 lines.
            if (_jumpsLogged++ < 20) Log.Line($"pose: '{posing.Name}' {pose} ({(posing.Pose == 0 ? "stands" : "shown")})");
          });
        }
        return;
      }
      case 10017:
      {
        // character info: entry 11 is the look, 25 the status words
        if (b.Length < 12 || !_others.TryGetValue(U32(b, 4), out var changed)) return;
        // Entries of 20 bytes from 12: a type at the entry's start and its value after it; the
        // bound stops at the data's end even when the count at 8 is larger.
        for (int i = 0, n = BitConverter.ToInt32(b, 8); i < n && 12 + i * 20 + 20 <= b.Length; i++)
          if (U32(b, 12 + i * 20) == 11) Relook(changed, U32(b, 16 + i * 20));
        for (int i = 0, n = BitConverter.ToInt32(b, 8); i < n && 12 + i * 20 + 20 <= b.Length; i++)
          if (U32(b, 12 + i * 20) == 25)
          {
            changed.Flags = U32(b, 16 + i * 20);
            // The four status words sit in the 16 bytes that follow the entry's type.
            for (int k = 0; k < 4; k++) changed.Status[k] = U32(b, 16 + i * 20 + k * 4);
            SyncStatus(changed);
          }
        return;
      }
      case 1022:
        if (b.Length >= 28)
          Blow(U32(b, 8), U32(b, 12), U32(b, 20), BitConverter.ToInt32(b, 24), b.Length >= 36 ? U32(b, 32) : 0);
        return;
      case 1105:
        Cast(b);
        return;
      case 1015:
      {
        // Sub-kind 3 with a non-empty name names a guild: the length byte is at 10 and the text
        // from 11, and only its first word is kept.
        if (b.Length >= 11 && b[8] == 3 && b[9] > 0 && 11 + b[10] <= b.Length)
        {
          _guildNames[U32(b, 4)] = System.Text.Encoding.Latin1.GetString(b, 11, b[10]).Split(' ')[0];
          return;
        }
        // Sub-kind 10 lists effect names for a character: b[9] names, each a length byte followed
        // by its text from offset 10.
        if (b.Length < 10 || b[8] != 10 || !_others.TryGetValue(U32(b, 4), out var shown)) return;
        // The loop stops where a name's length would run past the data.
        for (int i = 0, at = 10; i < b[9] && at < b.Length && at + 1 + b[at] <= b.Length; i++, at += 1 + b[at])
          Play(shown, System.Text.Encoding.Latin1.GetString(b, at + 1, b[at]));
        return;
      }
    }
  }

  /// <summary>
  /// Adds a one-shot effect to a character, starting delayMs later; DrawEffects keeps a run that
  /// has not started yet and draws nothing for it until then. The name "None" is passed over.
  /// </summary>
  void Play(Other o, string name, int delayMs = 0)
  {
    if (name.Equals("None", StringComparison.OrdinalIgnoreCase)) return;
    var def = _book.Def(name);
    if (def == null)
    {
      if (_fxLogged++ < 20) Log.Line("effect: no '" + name + "' in the game's list");
      return;
    }
    // Earlier runs of the same effect that belong to no status bit are removed, so a repeated
    // effect restarts instead of stacking.
    o.Fx.RemoveAll(r => r.Status < 0 && r.Def == def);
    o.Fx.Add(new EffectRun { Def = def, Start = _time + delayMs / 1000.0 });
    if (_fxLogged++ < 20) Log.Line($"effect: '{name}' on '{o.Name}'");
  }

  // Per-character gear effects, looked up again when the action changes or its frames wrap.
  void GearTick(Other o, int action, int frame)
  {
    // Effects are looked up again only when the action changes or the frame number falls, as when
    // a looping motion wraps from 7 back to 0.
    var g = o.Gear;
    if (g == null) return;
    bool fresh = action != g.LastAction || frame < g.LastFrame;
    g.LastAction = action;
    g.LastFrame = frame;
    if (!fresh) return;
    foreach (var part in g.Parts)
    {
      // The stored value splits into three-digit groups: 410123045 gives kind 410, quality 123 and
      // plus 45.
      long kind = part.Stored / 1000000 % 1000;
      // With a soul, quality and plus come from the soul's part instead of the stored value.
      uint shown = part.Soul != 0 ? _gear.SoulPart(part.Soul) : part.Stored;
      long quality = shown / 1000 % 1000, plus = shown % 1000;
      // On the body, when this action does not show the soul, the part's runs are cleared and its
      // ordinary lookups are passed over too.
      if (part.Soul != 0 && part.Name == "body")
      {
        if (!_gear.SoulShows(action)) { PartFx(o, g, part.Name, null, true); continue; }
        // Up to three names per lookup; the soul's names, under kind plus 1000, are passed as
        // removals, taking runs of those names off the part.
        for (int i = 0; i < 3 && _gear.Find(kind + 1000, action, quality, plus, i) is { } soul; i++)
          PartFx(o, g, part.Name, soul, true);
      }
      // Up to three ordinary names are added for the part.
      for (int i = 0; i < 3 && _gear.Find(kind, action, quality, plus, i) is { } name; i++)
        PartFx(o, g, part.Name, name, false);
    }
  }

  /// <summary>
  /// Keeps each gear part's running effects: a null name, or "none" when adding, clears the part, a
  /// removal takes out runs of that name, and otherwise a known effect not already there is added.
  /// </summary>
  void PartFx(Other o, GearParts g, string part, string? name, bool remove)
  {
    if (!g.Fx.TryGetValue(part, out var runs)) g.Fx[part] = runs = new();
    if (name == null || !remove && name.Equals("none", StringComparison.OrdinalIgnoreCase)) { runs.Clear(); return; }
    if (remove) { runs.RemoveAll(r => r.Name == name); return; }
    if (runs.Any(r => r.Name == name) || _book.Def(name) is not { } def) return;
    runs.Add(new EffectRun { Def = def, Start = _time, Name = name });
    if (_gearLogged++ < 40) Log.Line($"gear effect: '{name}' on '{o.Name}' {part} (action {g.LastAction})");
  }

  void SyncStatus(Other o)
  {
    // Test bits from the options are ORed in on every sync, so they outlast later status packets.
    for (int i = 0; i < 4; i++) o.Status[i] |= o.TestStatus[i];
    // Bit b sits in word b / 32 at position b % 32: bit 37 is bit 5 of word 1; status runs whose
    // bit went off are removed.
    o.Fx.RemoveAll(r => r.Status >= 0 && (o.Status[r.Status / 32] >> r.Status % 32 & 1) == 0);
    o.Flats.RemoveAll(f => (o.Status[f.Bit / 32] >> f.Bit % 32 & 1) == 0);
    // Only bits below 128 fit in the four words; a flat picture is added once per bit that is on.
    foreach (var (bit, flat) in _book.Status2D)
      if (bit < 128 && (o.Status[bit / 32] >> bit % 32 & 1) != 0 && !o.Flats.Any(f => f.Bit == bit))
      {
        o.Flats.Add((bit, flat, _time));
        if (_fxLogged++ < 20) Log.Line($"effect: '{o.Name}' status {bit} -> flat '{flat}'");
      }
    for (int bit = 0; bit < 128; bit++)
    {
      if ((o.Status[bit / 32] >> bit % 32 & 1) == 0 || !_book.Status.TryGetValue(bit, out var names)) continue;
      foreach (var name in names)
        if (_book.Def(name) is { } def && !o.Fx.Any(r => r.Status == bit && r.Def == def))
        {
          o.Fx.Add(new EffectRun { Def = def, Start = _time, Status = bit });
          if (_fxLogged++ < 20) Log.Line($"effect: '{o.Name}' status {bit} -> '{name}'");
        }
    }
    // status bit 27 lifts him off the ground
    int fly = (o.Status[0] >> 27 & 1) != 0 ? 100 : 0;
    // After the first sync, a change of goal plays the rise (540) or the landing (530); on the
    // first one FlyGoal is still below 0 and only the height clock is started.
    if (o.FlyGoal >= 0 && fly != o.FlyGoal) Act(o.Id, fly > 0 ? 540 : 530);
    if (o.FlyGoal < 0) o.FlyAt = _time;
    o.FlyGoal = fly;
    // Flag 32 on a character that is not transformed marks him dead; the fall starts 60 s back so
    // it shows at once on its last frame, held there.
    bool dead = (o.Flags & 32) != 0 && o.Mesh < 10000000;
    if (dead && o.Act != ActionFall) { o.Act = ActionFall; o.ActStart = _time - 60; o.ActHold = true; }
    else if (!dead && o.Act == ActionFall) { o.Act = 0; o.ActHold = false; }
  }

  /// <summary>
  /// Changes a player's model to a new mesh; NPCs, a mesh of 0 and the same mesh are passed over,
  /// and the key is built as in Spawn so both share the model cache.
  /// </summary>
  void Relook(Other o, uint mesh)
  {
    if (o.Npc || mesh == o.Mesh || mesh == 0) return;
    o.Mesh = mesh;
    // A mesh whose last four digits are below 1000 is a monster, and one from 10000000 up a
    // transformation keyed by mesh / 10000000.
    bool monster = mesh % 10000 < 1000;
    var hair = o.Hair;
    var gear = o.Dress;
    int? stance = o.Gear != null ? (int)o.Gear.WeaponKind() : null;
    string key = mesh >= 10000000 ? $"transformed {mesh / 10000000}" : monster ? $"monster {mesh % 10000}" : $"player {mesh % 10000} hair {hair} {gear} stance {stance}";
    // A model that fails to load leaves the previous one in place.
    o.Role = Look(key, () => Role.Load(_tables, mesh, hair, gear, stance)) ?? o.Role;
    o.Look = (int)(mesh % 1000);
    // A running action other than a fall is cleared on the new model.
    if (o.Act != 0 && o.Role != null && o.Act != ActionFall) o.Act = 0;
    SyncStatus(o);
    if (_lookLogged++ < 20) Log.Line("look: '" + o.Name + "' now " + key);
  }

  /// <summary>
  /// Starts a one-shot action; it is passed over for unknown or modelless characters and while a
  /// held fall runs, unless the new action is itself a fall.
  /// </summary>
  void Act(uint id, int action, bool hold = false)
  {
    if (!_others.TryGetValue(id, out var o) || o.Role == null || o.Act == ActionFall && o.ActHold && action != ActionFall) return;
    o.Act = action; o.ActStart = _time; o.ActHold = hold; o.Pose = 0;
    if (IsMoveKind(action)) o.LastMove = action;
    // The start-of-move ground effect for the action, under his current cell.
    GroundFx(o, action, o.X, o.Y, 0, 0);
  }

  /// <summary>
  /// Milliseconds per frame of an action; a walk of 8 frames at 25 ms takes 200 ms.
  /// </summary>
  internal static int FrameMs(int action) => action switch {
    >= 100 and <= 103 => 66,                                              // STAND
    ActionWalk or 111 or Role.ActionRunL or Role.ActionRunR => 25,        // walk and run
    >= 451 and <= 453 or 460 or 465 or 470 or 482 => 10,                  // the quick skills
    _ => 33
  };

  // Actions that walk the tile.
  static bool IsMoveKind(int a) => a is ActionWalk or 111 or 115 or >= 120 and <= 123 or 125 or 126
    or >= ActionJump and <= 132 or 140 or >= 291 and <= 295 or 320 or 470 or 482 or 510
    or >= 523 and <= 527 or 598 or 599 or 650 or 651 or 919;

  /// <summary>
  /// Attack motions; Cast sends these through NextSwing so repeated casts cycle the swings.
  /// </summary>
  static bool IsAttack(int a) => a is > 400 and < 410 or 470 or 520 or 620;

  /// <summary>
  /// The facing toward a cell offset; the same cell gives 5 instead of the negative value
  /// Dir.Toward gives there.
  /// </summary>
  static int GameDir(int dx, int dy) => dx == 0 && dy == 0 ? 5 : Dir.Toward(dx, dy);

  // The terrain effect for this character's action and ground: at the start (0) or the end (1) of a move.
  void GroundFx(Other o, int action, int x, int y, int showTime, double delay)
  {
    // The terrain effect is chosen by look, action and the ground kind at the cell, and played
    // only when its time matches showTime: Move asks with 0 at the start cell and 1 at the end
    // cell.
    if (_map == null || _book.MapEffect(o.Look, action, _map.TerrainAt(x, y)) is not { } found) return;
    var (name, at) = found;
    if (at != showTime) return;
    var def = _book.Def(name);
    if (def == null) return;
    // Stored by cell, so Spot places it on the map every frame while the camera moves.
    _groundFx.Add(new EffectRun { Def = def, Start = _time + delay, Ground = (x, y) });
    if (_groundLogged++ < 20) Log.Line($"ground effect: '{name}' under '{o.Name}' at {x},{y} (action {action}, ground {_map.TerrainAt(x, y)})");
  }

  /// <summary>
  /// Plays the hit spark, then by type: 14 is a kill, 2 a melee blow and 28 a bow shot; other types
  /// get only the spark.
  /// </summary>
  void Blow(uint attacker, uint target, uint type, int damage, uint flags = 0)
  {
    Spark(attacker, target, type, damage);
    if (type == 14)
    {
      // A dead NPC is removed at once; anyone else falls and stays down.
      if (_others.TryGetValue(target, out var victim) && victim.Npc)
      {
        _others.Remove(target);              // a monster's body is withdrawn; a player falls
        Unfix(target);
      }
      else Act(target, ActionFall, hold: true);
      return;
    }
    if (type is not (2 or 28)) return;
    _others.TryGetValue(attacker, out var ga); _others.TryGetValue(target, out var tg);
    // The attacker swings unless he lies dead; Flush first ends his queued moves so the swing
    // starts from his final cell, facing the target.
    if (ga != null && ga.Role != null && (ga.Act != ActionFall || !ga.ActHold))
    {
      Flush(ga);
      if (tg != null) ga.Facing = GameDir(tg.X - ga.X, tg.Y - ga.Y);
      int swing = NextSwing(ga);
      Act(attacker, swing);
      if (_blowsLogged++ < 20) Log.Line($"blow: '{ga.Name}' swings {swing} facing {ga.Facing} at '{tg?.Name}' (type {type}, damage {damage})");
    }
    if (type == 28 && _others.TryGetValue(attacker, out var shooter)
        && _others.TryGetValue(target, out var aim))
    {
      // the arrow leaves 800 ms into the draw, toward where the victim stands then
      _shots.Add((attacker, target, _time + 0.8));
      if (_shotsLogged++ < 20) Log.Line($"bow shot: '{shooter.Name}' -> '{aim.Name}', the arrow leaves in 800 ms");
    }
    // Hurt and block motions follow only melee blows on a drawn target that is not lying dead.
    if (type != 2 || tg == null || tg.Role == null || tg.Act == ActionFall && tg.ActHold) return;
    // Zero damage is a block: the target turns to the attacker unless he is an NPC.
    if (damage == 0)
    {
      if (ga != null && !tg.Npc) tg.Facing = GameDir(ga.X - tg.X, ga.Y - tg.Y);
      Act(target, ActionBlock);
      if (_blowsLogged < 20) Log.Line($"blow: '{tg.Name}' blocks {ActionBlock} facing {tg.Facing}");
      return;
    }
    // front hurt, flanks 323/322, back 321, a big hit 461
    int kind = 1;
    // Flag bit 1 makes it a big hit, whatever the side.
    if ((flags & 1) != 0) kind = 100;
    else if (ga != null)
    {
      // d is the attacker-to-target direction less the target's facing: both 3 gives d 0, hurt
      // 323; facing 7 gives d 4, on the right, the plain 320.
      int d = (GameDir(tg.X - ga.X, tg.Y - ga.Y) - tg.Facing + 8) % 8;
      bool right = d <= 4;
      if (!right) d = 8 - d;
      kind = d <= 1 ? 2 : d == 2 ? (right ? 3 : 4) : 1;
    }
    int motion = kind switch { 2 => 323, 3 => 322, 4 => 321, 100 => ActionHurtBig, _ => ActionHurt };
    Act(target, motion);
    if (_blowsLogged < 20) Log.Line($"blow: '{tg.Name}' facing {tg.Facing} hurt {motion} (kind {kind})");
  }

  // the first swing is 401; within 10 seconds the next ones cycle through 401..404
  int NextSwing(Other a)
  {
    // The first swing, or one 10 s or more after the last, is 401; after that they cycle, so 403
    // leads to 404 and 404 back to 401.
    int swing = a.LastSwing < 0 || _time - a.LastSwingAt >= 10 ? ActionAttack
      : (Math.Max(0, a.LastSwing - ActionAttack) + 1) % 4 + ActionAttack;
    a.LastSwing = swing; a.LastSwingAt = _time;
    return swing;
  }

  void LaunchShots()
  {
    // Walks backward so RemoveAt leaves the remaining indices valid; a shot whose bowman or target
    // has gone is dropped unfired.
    for (int i = _shots.Count - 1; i >= 0; i--)
    {
      var (from, to, at) = _shots[i];
      if (_time < at) continue;
      _shots.RemoveAt(i);
      if (_others.TryGetValue(from, out var a) && _others.TryGetValue(to, out var t)) ShootArrow(a, t);
    }
  }

  void Spark(uint attacker, uint target, uint type, int damage)
  {
    // A kill of a target with an id below 1000000 counts as an arrow hit; other kinds than 2 and
    // 45 get no spark.
    bool arrow = type == 14 && target < 1000000;
    if (type != 2 && type != 45 && !arrow) return;
    if (!_others.TryGetValue(target, out var tg) || !_others.TryGetValue(attacker, out var ga)) return;   // need both 3D objects
    // The weapon kind comes from the attacker's gear; without gear it is 0.
    uint wpn = ga.Gear?.WeaponKind() ?? 0;
    if (_hits.Of(wpn) is not { } fx) return;
    // Arrows and blocks use the weapon's block effect, other blows its hit effect; an empty name
    // shows nothing.
    string name = arrow || damage == 0 ? fx.Block : fx.Hit;
    if (name.Length == 0) return;
    int toward = Dir.Toward(tg.X - ga.X, tg.Y - ga.Y);    // attacker_to_victim
    // On the same cell there is no direction (toward below 0), and all three delays are 200 ms.
    int d = toward < 0 ? -1 : (toward - ga.Facing + 8) % 8;
    // The distance in cells is the larger of the two axis distances, and with the relative
    // direction it picks the delays.
    int cells = Math.Max(Math.Abs(tg.X - ga.X), Math.Abs(tg.Y - ga.Y));
    var (hit, blk, arr) = d >= 0 ? _hits.Delay(d, cells, ga.Look, wpn, ActionOf(ga)) : (HitBook.DefaultDelay, HitBook.DefaultDelay, HitBook.DefaultDelay);
    int ms = arrow ? arr : damage == 0 ? blk : hit;
    Play(tg, name, ms);
    if (_sparksLogged++ < 20) Log.Line($"spark: '{name}' on '{tg.Name}' in {ms} ms ({ga.Name}, weapon kind {wpn:000}, type {type}, damage {damage})");
  }

  // the motion a character is playing right now
  int ActionOf(Other o)
  {
    // The motion now shown, checked as Draw checks it: a move, then a running action, then a pose,
    // else standing; ActNow and PoseNow clear an action or pose that has ended.
    if (o.Moving) return o.MoveAction;
    if (o.Act != 0 && o.Role != null && ActNow(o) is var a && a.Frame >= 0) return a.Action;
    if (o.Pose != 0 && o.Role != null && PoseNow(o) is var p && p.Frame >= 0) return p.Action;
    return Role.ActionStand;
  }

  /// <summary>
  /// Reads a skill result and plays it: the caster's motion and effect, target effects, flights and
  /// terrain effects, all looked up in the magic table by skill and level through Key.
  /// </summary>
  void Cast(byte[] d)
  {
    if (Magic.ReadResult(d) is not { } r) return;
    var (casterId, roomX, roomY, action, level, targets) = r;
    string? Key(string key) => _book.MagicKey(action, level, key);
    int Number(string key) => int.TryParse(Key(key), out var h) ? h : 0;  // an unset value is 0
    // The caster moves only when the table gives a motion above 0 and he is drawn and not lying
    // dead.
    if (int.TryParse(Key("ActOfAttacker"), out int a) && a > 0
      && _others.TryGetValue(casterId, out var caster) && caster.Role != null
      && (caster.Act != ActionFall || !caster.ActHold))
    {
      Flush(caster);
      // ClientRepresent 3 aims at the room spot; other kinds turn him toward the first target.
      bool toRoom = int.TryParse(Key("ClientRepresent"), out int rep) && rep == 3;
      // these skills keep the caster's stance as it is
      bool fixedStance = action is 7011 or 7016 or 7017 or 10360 or 10362 or 10363 or 10415 or 30013 or 30015;
      if (!fixedStance)
      {
        // A room spot of 0,0 counts as none.
        if (toRoom && (roomX != 0 || roomY != 0))
          caster.Facing = GameDir(roomX - caster.X, roomY - caster.Y);
        else if (!toRoom && targets.Length != 0
          && _others.TryGetValue(targets[0].Item1, out var hit))
          caster.Facing = GameDir(hit.X - caster.X, hit.Y - caster.Y);
      }
      int motion = IsAttack(a) ? NextSwing(caster) : a;
      Act(casterId, motion);
      if (_fxLogged++ < 20) Log.Line($"cast motion: '{caster.Name}' skill {action} kind {rep}, motion {motion} (ini {a}), facing {caster.Facing}, {targets.Length} targets");
    }
    if (Key("Role3DEffectOfAttaker") is { } cast && _others.TryGetValue(casterId, out var att))
      Play(att, cast);
    // The target effects wait this many milliseconds, 0 when unset.
    int delay = int.TryParse(Key("DelayOfTarget3DEffect"), out var dly) ? dly : 0;
    var hits = new List<(uint Id, string Name)>();
    foreach (var (id, attack) in targets)
    {
      // A miss uses the miss effect, falling back to the ordinary target effect when there is
      // none.
      string? name = attack == 0
        ? Key("Role3DEffectOfTargetMiss") ?? Key("Role3DEffectOfTarget")
        : Key("Role3DEffectOfTarget");
      if (name != null) hits.Add((id, name));
    }
    int kind = Number("ClientRepresent");
    bool flew = false;
    if (kind == 97)   // one arrow per target
    {
      // Kind 97 shoots at every target in view and returns, so no target, flight or terrain
      // effects of the table are played for it.
      if (_others.TryGetValue(casterId, out var bower))
        foreach (var (id, _) in targets)
          if (_others.TryGetValue(id, out var prey)) ShootArrow(bower, prey);
      if (_fxLogged++ < 20) Log.Line($"cast: skill {action} level {level} by {casterId}: {targets.Length} arrows");
      return;
    }
    // A trace effect flies only when the table names a known effect and the caster is drawn.
    if (Key("TraceEffect") is { } traceKey && _book.Def(traceKey) is { } trace
      && _others.TryGetValue(casterId, out var caster2) && caster2.Role != null)
    {
      // The hits carried by a flight land at this second at the earliest.
      double go = _time + delay / 1000.0;
      if ((kind is 2 or 102 or 105) && targets.Length != 0)
      {
        // 102 flies to every target, 2 and 105 to the first one
        var aimed = kind == 102 ? targets : targets[..1];
        foreach (var (id, _) in aimed)
        {
          if (!_others.ContainsKey(id)) continue;
          // A homing flight starts at the caster's feet and chases its target until it reaches it.
          var flight = new Flight { Run = new EffectRun { Def = trace, Start = _time }, Caster = casterId,
            Target = id, Pos = FeetAt(caster2), Start = _time, LastStep = _time, HitAt = go };
          if (kind == 105)
          {
            // Kind 105 takes speed and acceleration from the table when they are positive,
            // otherwise the Flight's own values.
            int speed = Number("TraceEffectSpeed"), accel = Number("TraceEffectAcceleration");
            flight.Speed = speed > 0 ? speed : flight.Speed;
            flight.Accel = accel > 0 ? accel : flight.Accel;
          }
          // Only skill 6004 lowers the flight's goal by the table's offset.
          if (action == 6004) flight.DropY = Number("TraceEffectTargetYOffset");
          // For 102 each flight carries only its own target's effects; otherwise the one flight
          // carries all of them.
          flight.Hits = kind == 102 ? hits.Where(h => h.Id == id).ToList() : hits;
          _flights.Add(flight);
          flew = true;
        }
      }
      // straight from the caster to the room spot
      else if (kind == 3 && (action == 6001 || Number("TraceEffectSpeed") > 0) && (roomX != 0 || roomY != 0))
      {
        // For skill 6001 with no delay set the trace waits 800 ms and starts 90 px up unless the
        // table sets a rise; other skills start at the feet.
        int traceDelay = Number("TraceEffectDelay");
        int wait = traceDelay > 0 ? traceDelay : action == 6001 ? 800 : 0;
        var speedv = Number("TraceEffectSpeed");
        int px = speedv > 0 ? speedv : 1;   // ms per pixel
        int rise = action != 6001 ? 0 : Number("TraceEffectOriginYOffset") is var oy && oy != 0 ? oy : 90;
        Vector2 origin = FeetAt(caster2) - new Vector2(0, rise);
        Vector2 goal = Spot(roomX, roomY);
        // At 1 ms a pixel, a 300 px path ends 0.3 s after the wait.
        int length = (int)Vector2.Distance(origin, goal);
        double start = _time + wait / 1000.0;
        double end = start + (length * px) / 1000.0;
        _flights.Add(new Flight { Run = new EffectRun { Def = trace, Start = start }, Caster = casterId,
          Straight = true, From = origin, To = goal, Start = start, End = end, HitAt = go, Hits = hits });
        flew = true;
      }
    }
    // Without a flight, the target effects play straight away after the table's delay.
    if (!flew) foreach (var (id, name) in hits)
      if (_others.TryGetValue(id, out var o)) Play(o, name, delay);
    // Terrain effects need a room spot: a .tme file lays out a wave from a visible caster for kind
    // 3, and any other name is one ground effect on the spot.
    if (kind is 3 or 4 && (roomX != 0 || roomY != 0)
      && Key("TerrainEffect") is { } tfx)
    {
      if (tfx.EndsWith(".tme", StringComparison.OrdinalIgnoreCase))
      { if (kind == 3 && _others.TryGetValue(casterId, out var w)) PlayTme(tfx, w, roomX, roomY); }
      else if (_book.Def(tfx) is { } single)
        _groundFx.Add(new EffectRun { Def = single, Start = _time, Ground = (roomX, roomY) });
    }
    if (_fxLogged++ < 20) Log.Line($"cast: skill {action} level {level} by {casterId} at {roomX},{roomY}, {targets.Length} targets");
  }

  // The terrain waves: a .tme file lists effects with their start, random spread and distance
  // along the way from the caster toward the spot.
  void PlayTme(string file, Other caster, int tx, int ty)
  {
    // A .tme file is an int32 count, then 144-byte rows: a 128-byte zero-ended name, then start
    // ms, random spread ms and distance at 128, 132 and 136.
    if (!_tmes.TryGetValue(file, out var rows))
    {
      rows = []; _tmes[file] = rows;
      var b = _files.Read("ini/tme/" + file);
      if (b != null && b.Length >= 4)
        for (int i = 0, n = BitConverter.ToInt32(b, 0); i < n && 4 + i * 144 + 144 <= b.Length; i++)
        {
          int at = 4 + i * 144;
          string name = System.Text.Encoding.Latin1.GetString(b, at, 128).Split('\0')[0];
          rows.Add((name, BitConverter.ToInt32(b, at + 128), BitConverter.ToInt32(b, at + 132), BitConverter.ToInt32(b, at + 136)));
        }
      else Log.Line("ground wave: no ini/tme/" + file);
    }
    var feet = FeetAt(caster);
    var goal = Spot(tx, ty);
    int dx = (int)goal.X - (int)feet.X, dy = (int)goal.Y - (int)feet.Y;
    // r is |dx / dy| capped at 2, so pace runs from 16 px a unit straight up or down to 32 px
    // sideways; dx 64 and dy 32 give r 2 and pace 32.
    float r = dx == 0 ? 0 : dy == 0 ? 2 : Math.Min(Math.Abs((float)dx / dy), 2);
    float pace = 16 + 8 * r;
    int ox, oy;
    if (dx == 0 && dy == 0) { ox = 0; oy = 0; }
    else if (dx == 0) { oy = (int)(Math.Sign(dy) * pace); ox = 0; }
    else if (dy == 0) { ox = (int)(Math.Sign(dx) * pace); oy = 0; }
    else { float len = MathF.Sqrt(dx * dx + dy * dy); ox = (int)(pace * dx / len); oy = (int)(pace * dy / len); }
    foreach (var (name, start, spread, ms) in rows)
    {
      var def = _book.Def(name);
      if (def == null) continue;
      // Each row lies ms / 32 units along the way: 320 gives 10 units, so an offset of 28,14 puts
      // it 280,140 from the feet.
      double move = Math.Abs(ms * 0.03125);
      var at = feet + new Vector2((int)(ox * move), (int)(oy * move));
      _groundFx.Add(new EffectRun { Def = def,
        Start = _time + (start + (spread > 0 ? Random.Shared.Next(spread) : 0)) / 1000.0, At = at });
    }
    if (_fxLogged++ < 20) Log.Line($"ground wave: '{file}' by '{caster.Name}' toward {tx},{ty}, {rows.Count} effects");
  }

  void ShootArrow(Other a, Other t)
  {
    // The bow is the left weapon when its value / 1000 is 500, otherwise the right; the flying row
    // is keyed by the bow rounded down to tens plus 9 and the other hand, for example 500123 and
    // 1050000 give "500129.1050000", with a fixed default row after it.
    var (bow, other) = a.WeaponL / 1000 != 500 ? (a.WeaponR, a.WeaponL) : (a.WeaponL, a.WeaponR);
    if (!_book.Flying.TryGetValue($"{bow / 10 * 10 + 9}.{other}", out var fly)
      && !_book.Flying.TryGetValue("999999.1050000", out fly)) return;
    Vector2 from = FeetAt(a), to = FeetAt(t);
    float dist = Vector2.Distance(from, to);
    // The arrow starts 25 px from the bowman toward the target.
    if (dist >= 1) from += (to - from) / dist * 25;
    // Both ends are raised 60 px plus each one's flying height.
    from.Y -= 60 + a.FlyH;
    to.Y -= 60 + t.FlyH;
    double start = _time, end = start + ArrowSeconds;
    var hits = new List<(uint, string)>();
    // A target effect named "NULL" means none is played on arrival.
    if (!fly.Target.Equals("NULL", StringComparison.OrdinalIgnoreCase)) hits.Add((t.Id, fly.Target));
    // The arrow model and its trail share the path and the timing; only the model's flight carries
    // the hit effect.
    if (_book.Simple(fly.Obj) is { } arrow)
      _flights.Add(new Flight { Run = new EffectRun { Def = arrow, Start = start }, Turn = ArrowTurn, Caster = a.Id, Target = t.Id,
        Straight = true, From = from, To = to, Start = start, End = end, HitAt = end, Hits = hits });
    if (_book.Def(fly.Effect) is { } trail)
      _flights.Add(new Flight { Run = new EffectRun { Def = trail, Start = start }, Caster = a.Id, Target = t.Id,
        Straight = true, From = from, To = to, Start = start, End = end, HitAt = end });
  }

  static uint U32(byte[] d, int at) => BitConverter.ToUInt32(d, at);
  static ushort U16(byte[] d, int at) => BitConverter.ToUInt16(d, at);

  /// <summary>
  /// Loads a model once per key, remembering both a model and a failure, and logs the reason of a
  /// failed load.
  /// </summary>
  Role? Look(string key, Func<Role> load)
  {
    if (_looks.TryGetValue(key, out var role)) return role;
    try { role = load(); }
    catch (Exception e) { Log.Line("cannot draw " + key + ": " + e.Message); role = null; }
    return _looks[key] = role;
  }

  /// <summary>
  /// Finds a character by id, making an empty one on first sight.
  /// </summary>
  Other Get(uint id)
  {
    if (!_others.TryGetValue(id, out var o)) _others[id] = o = new Other { Id = id };
    return o;
  }

  /// <summary>
  /// Places a player or monster from a spawn packet of at least 86 bytes: mesh at 4, id at 8, cell
  /// at 80 and 82, facing at 84, pose at 85, names from 211.
  /// </summary>
  void Spawn(byte[] d, uint me)
  {
    if (d.Length < 86) return;
    uint mesh = U32(d, 4);
    uint id = U32(d, 8);
    if (id == me) return;
    // The gear test writes "offset=value" uint32 pairs into a copy of the data, for the character
    // named by "who:" or, without it, for anyone.
    string? gearTest = _o.FxTest.Split(';').FirstOrDefault(t => t.StartsWith("gear:"));
    if (gearTest != null)
    {
      string? who = _o.FxTest.Split(';').FirstOrDefault(t => t.StartsWith("who:"));
      if (who == null || who.Substring(4) == FirstName(d, 211))
      {
        d = (byte[])d.Clone();
        foreach (var pair in gearTest.Substring(5).Split(','))
          if (pair.Split('=') is [var offsetText, var valueText] && int.TryParse(offsetText, out int offset)
            && uint.TryParse(valueText, out uint value) && offset >= 0 && offset + 4 <= d.Length)
            BitConverter.TryWriteBytes(d.AsSpan(offset), value);
      }
    }
    int x = U16(d, 80), y = U16(d, 82);
    // In a 256-byte packet with byte 205 set, both coordinates are XORed with the word at 254.
    if (d.Length >= 256 && d[205] != 0)
    {
      ushort mask = U16(d, 254);
      x ^= mask; y ^= mask;
    }
    bool monster = mesh % 10000 < 1000;
    // Gear parts are read only for players who are not transformed; the shown gear comes from them
    // when present, otherwise from the raw words.
    var parts = !monster && mesh < 10000000 ? GearParts.From(d, _gear, (int)(mesh % 10)) : null;
    var gear = new Gear(parts != null ? parts.ShownArmor : U32(d, 46), parts != null ? parts.ShownHelmet : U32(d, 38),
      parts != null ? parts.ShownR : U32(d, 54), parts != null ? parts.ShownL : U32(d, 50), U32(d, 42));
    ushort hair = U16(d, 78);
    int? stance = parts != null ? (int)parts.WeaponKind() : null;
    string key = mesh >= 10000000 ? $"transformed {mesh / 10000000}" : monster ? $"monster {mesh % 10000}" : $"player {mesh % 10000} hair {hair} {gear} stance {stance}";
    var o = Get(id);
    o.Npc = false;
    o.Name = FirstName(d, 211);
    o.Style = monster ? NameStyle.Monster : NameStyle.Player;
    o.Look = (int)(mesh % 1000);
    o.Role = Look(key, () => Role.Load(_tables, mesh, hair, gear, stance));
    o.Mesh = mesh; o.Hair = hair; o.Dress = gear;
    // Guilds belong only to ids from 1000000 that are not monsters.
    if (id < 1000000 || monster) { o.GuildId = 0; o.GuildRank = 0; }
    else { o.GuildId = U16(d, 12); o.GuildRank = U16(d, 16); }
    // A clan needs 157 bytes as well.
    if (id < 1000000 || monster || d.Length < 157) { o.ClanId = 0; o.ClanRank = 0; o.ClanName = ""; }
    else { o.ClanId = U32(d, 149); o.ClanRank = U32(d, 153); o.ClanName = ClanOf(d, 211); }
    if (o.ClanId != 0 && _clansLogged++ < 20) Log.Line($"clan: '{o.Name}' clan {o.ClanId} '{o.ClanName}' rank {o.ClanRank}");
    // The gear parts are replaced only when they differ, so a re-sent spawn keeps GearTick's state
    // and the parts' running effects.
    if (parts == null || o.Gear == null || !((ReadOnlySpan<GearParts.Part>)o.Gear.Parts).SequenceEqual(parts.Parts))
    {
      if (parts != null && _gearLogged++ < 40)
        Log.Line($"gear: '{o.Name}' {d.Length} bytes: {string.Join(", ", parts.Parts.Select(p => $"{p.Name} {p.Stored}{(p.Soul != 0 ? " soul " + p.Soul : "")}"))}, stance {stance}");
      o.Gear = parts;
    }
    // A spawn puts him on his cell at once, standing, with his queued moves thrown away.
    o.X = x; o.Y = y; o.FromX = x; o.FromY = y; o.Facing = d[84] & 7; o.Moving = false;
    o.Pending.Clear();
    o.WeaponR = U32(d, 54); o.WeaponL = U32(d, 50);
    o.Flags = U32(d, 22);
    // Flags is the word at 22, which is also the first status word.
    for (int i = 0; i < 4; i++) o.Status[i] = U32(d, 22 + i * 4);
    SyncStatus(o);
    SetPose(o, d[85]);
    // Nobility at 113 with the sex digit from the mesh's thousands, and the title at 161, only for
    // ids from 1000000 and long enough packets.
    if (id >= 1000000 && d.Length >= 117) SetNoble(o, U32(d, 113), (int)(mesh / 1000 % 10));
    if (id >= 1000000 && d.Length >= 163) SetTitle(o, U16(d, 161));
    // The effect tests apply "bit:", "name:", "clan:" and "guild:" entries to the matching
    // character, then sync again so test bits show.
    if (_o.FxTest.Length > 0)
    {
      string? who = _o.FxTest.Split(';').FirstOrDefault(t => t.StartsWith("who:"));
      if (who == null || who.Substring(4) == o.Name)
      {
        foreach (var test in _o.FxTest.Split(';', StringSplitOptions.RemoveEmptyEntries))
          if (test.StartsWith("bit:") && int.TryParse(test.Substring(4), out int bit) && bit >= 0 && bit < 128)
            o.TestStatus[bit / 32] |= 1u << bit % 32;
          else if (test.StartsWith("name:")) Play(o, test.Substring(5));
          else if (test.StartsWith("clan:") && id >= 1000000 && !monster)
          {
            o.ClanId = o.ClanId == 0 ? 1u : o.ClanId;
            o.ClanName = test.Substring(5);
          }
          else if (test.StartsWith("guild:") && id >= 1000000 && !monster)
          {
            o.GuildId = o.GuildId == 0 ? (ushort)1 : o.GuildId;
            _guildNames[o.GuildId] = test.Substring(6);
          }
        SyncStatus(o);
      }
    }
  }

  /// <summary>
  /// Nobility is keyed by rank times 10 plus sex, rank 3 and sex 2 giving 32; an empty or absent
  /// entry leaves things as they are, an unknown effect clears it, and the same effect keeps
  /// running.
  /// </summary>
  void SetNoble(Other o, uint rank, int sex)
  {
    if (!_book.Peerage.TryGetValue((int)Math.Min(rank * 10L + sex, int.MaxValue), out var name) || name.Length == 0) return;
    var def = _book.Def(name);
    if (def == null) { o.Noble = null; return; }
    if (o.Noble?.Def == def) return;
    o.Noble = new EffectRun { Def = def, Start = _time, Keep = true };
    if (_fxLogged++ < 20) Log.Line($"nobility: '{o.Name}' rank {rank} sex {sex} -> '{name}'");
  }

  /// <summary>
  /// Title effects are runs named "title", so a new title replaces the old one and title 0 leaves
  /// none.
  /// </summary>
  void SetTitle(Other o, int title)
  {
    if (title == o.Title) return;
    o.Fx.RemoveAll(r => r.Name == "title");
    o.Title = title;
    if (title == 0 || !_book.Titles.TryGetValue(title, out var name) || _book.Def(name) is not { } def) return;
    o.Fx.Add(new EffectRun { Def = def, Start = _time, Keep = true, Name = "title" });
    if (_fxLogged++ < 20) Log.Line($"title: '{o.Name}' {title} -> '{name}'");
  }

  /// <summary>
  /// Sets a pose: a repeat of the same pose does not restart it; an action that is no pose, as
  /// PoseKind rules, becomes 0, and a pose ends any move under way.
  /// </summary>
  void SetPose(Other o, int action)
  {
    if (action == o.Pose && action != 0) return;
    o.Pose = PoseKind(action) == 0 ? 0 : action;
    o.PoseStart = _time;
    if (o.Pose != 0) o.Moving = false;
  }

  // 1 looped, 2 played once and then its follow-up looped, 3 played once, 0 no pose
  static int PoseKind(int a) => a switch {
    >= 1 and <= 17 or 150 or 160 or 170 or 190 or 200 or 210 or 250 or 474 or 478 => 1,
    230 or 270 or 473 => 2,
    903 or 913 or >= ActionDash and <= 917 => 3,
    _ => 0
  };

  (int Action, int Frame) PoseNow(Other o)
  {
    // Kind 2 plays the pose once, then loops the next motion: pose 230 of 10 frames at 33 ms turns
    // into 231 after 330 ms.
    double ms = (_time - o.PoseStart) * 1000;
    int frame = (int)(ms / FrameMs(o.Pose));
    int frames = o.Role!.Frames(o.Pose);
    switch (PoseKind(o.Pose))
    {
      case 1:
        return (o.Pose, frame % frames);
      case 2:
        if (frame < frames) return (o.Pose, frame);
        int next = o.Pose + 1;
        return (next, (int)((ms - frames * FrameMs(o.Pose)) / FrameMs(next)) % o.Role.Frames(next));
      default:
        if (frame < frames) return (o.Pose, frame);
        // A once-only pose that has ended is cleared, and frame -1 tells the caller to fall back
        // to standing.
        o.Pose = 0;
        return (Role.ActionStand, -1);
    }
  }

  (int Action, int Frame) ActNow(Other o)
  {
    // A held action stays on its last frame; any other ends by clearing Act and returning frame
    // -1.
    int frame = (int)((_time - o.ActStart) * 1000 / FrameMs(o.Act));
    int frames = o.Role!.Frames(o.Act);
    if (frame < frames) return (o.Act, frame);
    if (o.ActHold) return (o.Act, frames - 1);
    o.Act = 0;
    return (0, -1);
  }

  /// <summary>
  /// Reads the first string of a list: a count byte, then a length byte and text; a count of 0
  /// gives "".
  /// </summary>
  static string FirstName(byte[] d, int at)
  {
    if (at + 2 > d.Length || d[at] == 0) return "";
    // The length is clipped to the data so a short packet cannot read past its end.
    int length = Math.Min(d[at + 1], d.Length - at - 2);
    return System.Text.Encoding.Latin1.GetString(d, at + 2, length);
  }

  // the second non-empty string of the list is the clan's name
  static string ClanOf(byte[] d, int at)
  {
    // Walks the length-prefixed strings after the count byte, stopping at the data's end.
    if (at >= d.Length) return "";
    int count = d[at];
    for (int b = at + 1, i = 0; i < count && b < d.Length; i++, b += 1 + d[b])
    {
      int length = Math.Min(d[b], d.Length - b - 1);
      if (i > 0 && length > 0) return System.Text.Encoding.Latin1.GetString(d, b + 1, length);
    }
    return "";
  }

  /// <summary>
  /// Places an NPC; xAt is the offset of its cell, with the look mesh at xAt + 4 and the names at
  /// xAt + 10.
  /// </summary>
  void SpawnNpc(byte[] d, int xAt)
  {
    if (d.Length < xAt + 11) return;
    uint mesh = U16(d, xAt + 4);
    uint id = U32(d, 4);
    int x = U16(d, xAt), y = U16(d, xAt + 2);
    // The kind at 26 is read only from the packet whose cell is at 20.
    int kind = xAt != 20 || d.Length < 28 ? 0 : U16(d, 26);
    // Scenery from an earlier spawn of the same id is taken off first so a re-sent terrain NPC is
    // not drawn twice.
    Unfix(id);
    if ((kind is 25 or 26 or 39 or 41 or 42 or 102 or 103) && _map != null)
    {
      // a terrain NPC is drawn as map scenery
      string? scene = TerrainNpc(mesh / 10, (int)(mesh % 10));
      // The scene's pictures are placed at the NPC's cell and drawn with the map's own pictures.
      var parts = scene == null ? null : GameMap.SceneParts(_files, scene, x, y);
      if (parts != null)
      {
        _map.Pictures.AddRange(parts);
        _fixtures[id] = parts;
        // A terrain NPC is drawn only as scenery, not as a character.
        _others.Remove(id);
        return;
      }
      if (_npcNoted++ < 20) Log.Line($"terrain npc {id}: look {mesh / 10} dir {mesh % 10} has no scene ({scene ?? "no row"})");
    }
    // Kind 10 may take another model look from npcex.ini.
    if (kind == 10 && NpcEx(mesh / 10) is { } look) mesh = look;
    var o = Get(id);
    o.Npc = true;
    o.Name = FirstName(d, xAt + 10);
    o.Style = NameStyle.Npc;
    // Kind 14 gets a suffix string after its name, read once from the string file.
    if (kind == 14 && o.Name.Length > 0) o.Name += _boothSuffix ??= ResString("100124", "ini/StrRes.ini");
    // The look is mesh / 10 and the facing mesh % 10.
    o.Role = Look($"npc {mesh / 10}", () => Role.LoadNpc(_tables, (int)(mesh / 10)));
    o.X = x; o.Y = y; o.FromX = x; o.FromY = y; o.Facing = (int)(mesh % 10) & 7; o.Moving = false;
  }

  void Trap(byte[] d)
  {
    // Trap id at 4, graphic at 8, cell at 12 and 14, kind at 18.
    uint id = U32(d, 4), graphic = U32(d, 8);
    int x = U16(d, 12), y = U16(d, 14), kind = U16(d, 18);
    // Kinds 12 and 10 take the trap's earlier effects away; only 10 adds new ones.
    if ((kind == 12 || kind == 10) && _traps.Remove(id, out var old))
      foreach (var run in old) _groundFx.Remove(run);
    if (kind != 10) return;
    _mapMagicIni ??= _files.Read("ini/MapMagicItem.ini") ?? Array.Empty<byte>();
    // The graphic picks a MapMagicItem section whose Last key names a .tme file; only the rows'
    // names are used, and all start now and loop at the cell.
    string? tme = Ini.Section(_mapMagicIni, $"Type{graphic}")?.GetValueOrDefault("Last");
    var runs = new List<EffectRun>();
    if (tme != null && _files.Read("ini/tme/" + tme) is { Length: >= 4 } b)
      for (int i = 0, n = BitConverter.ToInt32(b, 0); i < n && 4 + i * 144 + 144 <= b.Length; i++)
        if (_book.Def(System.Text.Encoding.Latin1.GetString(b, 4 + i * 144, 128).Split('\0')[0]) is { } def)
          runs.Add(new EffectRun { Def = def, Start = _time, Ground = (x, y), Keep = true });
    if (runs.Count == 0)
    {
      if (_trapsNoted++ < 10) Log.Line($"trap {id}: graphic {graphic} at {x},{y} has nothing to show ({tme ?? "no MapMagicItem row"})");
      return;
    }
    _groundFx.AddRange(runs);
    _traps[id] = runs;
    if (_trapsNoted++ < 10) Log.Line($"trap {id}: graphic {graphic} at {x},{y} = {tme}, {runs.Count} effects");
  }

  void GroundItem(byte[] d)
  {
    // Kind 1 places an item and 2 takes it away; kind 3 changes nothing here.
    uint id = U32(d, 4), item = U32(d, 8);
    switch (U16(d, 18))
    {
      case 1:
        // An item whose last three digits are 990 or more is divided by 1000: 1090995 becomes
        // 1090.
        uint type = item >= 1000 && item % 1000 >= 990 ? item / 1000 : item;
        _ground[id] = (Items.GroundIconKey(type, U16(d, 16)), U16(d, 12), U16(d, 14));
        return;
      case 2:
        _ground.Remove(id);
        return;
    }
  }

  /// <summary>
  /// Draws ground item icons in cell-sum order, so those with the larger sum of X and Y are drawn
  /// later, over the others.
  /// </summary>
  void DrawGround(int camX, int camY)
  {
    if (_ground.Count == 0 || _map == null) return;
    var vp = _dev.Viewport;
    _batch.Begin(SpriteSortMode.Deferred, BlendState.NonPremultiplied, SamplerState.PointClamp);
    foreach (var (icon, cx, cy) in _ground.Values.OrderBy(g => g.X + g.Y))
    {
      var at = _map.CellToPixel(cx, cy);
      int x = (int)at.X - camX, y = (int)at.Y + 16 - camY;
      // Icons more than 200 px outside the view are passed over.
      if (x < -200 || y < -200 || x > vp.Width + 200 || y > vp.Height + 200) continue;
      // Frame paths per icon are read from MapItemIcon.Ani once; an icon with no section keeps an
      // empty list and is never drawn.
      if (!_iconFrames.TryGetValue(icon, out var frames))
      {
        _iconTable ??= _files.Read("ani/MapItemIcon.Ani") ?? Array.Empty<byte>();
        var sec = Ini.Section(_iconTable, icon.ToString());
        if (sec == null && _iconsNoted++ < 10) Log.Line($"ground item: no picture [{icon}] in ani/MapItemIcon.Ani, not drawn (as the game)");
        int count = sec != null && sec.TryGetValue("FrameAmount", out var amount) && int.TryParse(amount, out int n) && n > 1 ? n : 1;
        _iconFrames[icon] = frames = sec == null ? Array.Empty<string>()
          : Enumerable.Range(0, count).Select(i => sec.GetValueOrDefault("Frame" + i)).OfType<string>().ToArray();
      }
      if (frames.Length == 0) continue;
      // Animated icons turn 10 frames a second.
      var tex = Texture(frames[(int)(_time * 10) % frames.Length]);
      if (tex != null) _batch.Draw(tex, new Rectangle(x - tex.Width / 2, y - tex.Height / 2, tex.Width, tex.Height), XColor.White);
    }
    _batch.End();
  }

  /// <summary>
  /// Takes a terrain NPC's scenery off the map; nothing happens when the id placed none.
  /// </summary>
  void Unfix(uint id)
  {
    if (!_fixtures.Remove(id, out var pictures) || _map == null) return;
    foreach (var p in pictures) _map.Pictures.Remove(p);
  }

  string? TerrainNpc(uint look, int dir)
  {
    _terrainNpcIni ??= _files.Read("ini/terrainnpc.ini") ?? Array.Empty<byte>();
    var sec = Ini.Section(_terrainNpcIni, $"NpcType{look}");
    // The direction's scene, falling back to Dir0.
    return sec == null ? null : sec.GetValueOrDefault($"Dir{dir}") ?? sec.GetValueOrDefault("Dir0");
  }

  uint? NpcEx(uint look)
  {
    _npcExIni ??= _files.Read("ini/npcex.ini") ?? Array.Empty<byte>();
    string? value = Ini.Section(_npcExIni, $"NpcType{look}")?.GetValueOrDefault("Look0");
    // The look from the section's Look0, or null when absent or not a number.
    return value != null && uint.TryParse(value, out uint mesh) ? mesh : null;
  }

  void Step(uint id, int dir, bool run)
  {
    // Only characters in view step; the step waits behind any move under way.
    if (_others.TryGetValue(id, out var o)) Queue(o, () => StartStep(o, dir, run));
  }

  // ends the move under way and plays out every queued one at once
  void Flush(Other o)
  {
    // A dash cut short still lands, leaving its copy and playing the landing motion.
    if (o.Moving)
    {
      o.Moving = false;
      if (IsDash(o.MoveAction)) Landed(o);
    }
    while (o.Pending.Count > 0)
    {
      o.Pending.Dequeue()();
      if (o.Moving)
      {
        o.Moving = false;
        if (IsDash(o.MoveAction)) Landed(o);
      }
    }
  }

  static void Queue(Other o, System.Action move)
  {
    // With nothing moving or waiting the move starts now; otherwise it waits its turn.
    if (!o.Moving && o.Pending.Count == 0) { move(); return; }
    o.Pending.Enqueue(move);
    // Beyond 64 waiting, the oldest are played at once and their motion ended, so the backlog
    // never grows past 64.
    while (o.Pending.Count > 64)
    {
      o.Pending.Dequeue()();
      o.Moving = false;
    }
  }

  void StartStep(Other o, int dir, bool run)
  {
    // Runs alternate feet, RunR to RunL and back, starting from RunL; walks alternate 110 and 111.
    int action = run ? (o.LastMove == Role.ActionRunR ? Role.ActionRunL : o.LastMove == Role.ActionRunL ? Role.ActionRunR : Role.ActionRunL)
      : (o.LastMove is ActionWalk or Role.ActionRunL ? 111 : ActionWalk);
    int frames = o.Role?.Frames(action) ?? 8;
    int ms = FrameMs(action);
    if ((o.Flags & FlagCyclone) != 0) ms = Math.Max(1, ms >> 1);
    // The step lasts half a frame less than its motion: 8 frames at 25 ms give 187.5 ms, or 8
    // frames at 12 ms under the speed flag.
    Move(o, o.X + Dir.X[dir & 7], o.Y + Dir.Y[dir & 7], (frames - 0.5) * ms / 1000, action);
    // JumpMs and JumpFrames also pace step frames in Draw.
    o.JumpMs = ms; o.JumpFrames = frames; o.Facing = dir & 7;
    if (_stepsLogged++ < 40) Log.Line($"step: '{o.Name}' {(run ? "run" : "walk")} {action}, {frames} frames x {ms} ms, {o.Pending.Count} waiting");
  }

  static bool IsStep(int action) => action is ActionWalk or 111 or Role.ActionRunL or Role.ActionRunR;

  void Jump(uint id, int x, int y, int fromX, int fromY)
  {
    if (_others.TryGetValue(id, out var o)) Queue(o, () => StartJump(o, x, y, fromX, fromY));
  }

  void StartJump(Other o, int x, int y, int fromX, int fromY)
  {
    // his own client's start, when near, beats where he was drawn
    if (fromX > 0 && fromY > 0 && Math.Max(Math.Abs(fromX - x), Math.Abs(fromY - y)) < 20 && (fromX != o.X || fromY != o.Y))
    {
      if (_jumpsLogged < 20) Log.Line($"jump: '{o.Name}' was drawn at {o.X},{o.Y}, his own client says {fromX},{fromY}");
      o.X = fromX; o.Y = fromY;
    }
    int dir = Dir.Toward(x - o.X, y - o.Y);
    if (dir >= 0) o.Facing = dir;
    // The jump's length in pixels sets both its frame time and its peak: 300 px gives a peak of
    // 120.
    float px = Vector2.Distance(_map!.CellToPixel(o.X, o.Y), _map.CellToPixel(x, y));
    int frames = o.Role?.Frames(ActionJump) ?? 25;
    int ms = JumpFrameMs(px, frames, (o.Flags & FlagCyclone) != 0);
    Move(o, x, y, (frames - 0.5) * ms / 1000, ActionJump);
    o.JumpMs = ms; o.JumpFrames = frames; o.JumpPeak = (int)(px / 3) + 20;
    if (_jumpsLogged++ < 20)
      Log.Line($"jump: '{o.Name}' stance {o.Role?.WeaponCode:000}, {px:0} px, {frames} frames x {ms} ms, over in {(frames - 0.5) * ms:0} ms, "
        + $"top {JumpLift(o.JumpPeak, 0.5):0} px up{((o.Flags & FlagCyclone) != 0 ? ", Cyclone" : "")}");
  }

  void Dash(uint id, int x, int y)
  {
    if (_others.TryGetValue(id, out var o) && o.Role != null) Queue(o, () => StartDash(o, x, y));
  }

  void StartDash(Other o, int x, int y)
  {
    // The model may have gone between queuing and starting.
    if (o.Role == null) return;
    // One of the three dash motions 915 to 917, picked at random.
    int action = ActionDash + Random.Shared.Next(3);
    int dir = Dir.Toward(x - o.X, y - o.Y);
    if (dir >= 0) o.Facing = dir;
    // A dash lasts its whole motion, not half a frame less as steps do.
    Move(o, x, y, o.Role.Frames(action) * FrameMs(action) / 1000.0, action);
    Play(o, "KOTeleport");
    if (_jumpsLogged++ < 20) Log.Line($"dash: '{o.Name}' to {x},{y}, motion {action}, {o.Role.Frames(action)} frames");
  }

  static bool IsDash(int action) => action >= ActionDash && action < 918;

  // a dash leaves a fading copy of him behind, the last few kept
  void Landed(Other o)
  {
    // The copy is frozen on a random frame of the dash motion; the oldest goes when three are
    // kept.
    if (o.Role == null) return;
    if (o.Ghosts.Count >= GhostsKept) o.Ghosts.RemoveAt(0);
    o.Ghosts.Add(new Ghost(o.Role, o.MoveAction, Random.Shared.Next(Math.Max(1, o.Role.Frames(o.MoveAction))), o.X, o.Y, o.Facing, _time + GhostSeconds));
    // The teleport effect ends with the landing, and the hands-down motion follows.
    o.Fx.RemoveAll(r => r.Def.Name == "KOTeleport");
    Act(o.Id, ActionAfterDash);
  }

  internal static int JumpFrameMs(double px, int frames, bool cyclone)
  {
    // At least 33 ms a frame, growing with length; frames below 20 are stretched to the length of
    // 20, and the whole jump lasts at least 643.5 ms: 10 frames at 33 ms become ceil(19.5 * 33 /
    // 9.5) = 68 ms.
    int ms = Math.Max(33, (int)(33 * px / 300 + 1));
    if (cyclone) ms >>= 1;
    if (frames < 20) ms = (int)Math.Ceiling(19.5 * ms / (frames - 0.5));
    if (ms * frames < 643.5) ms = (int)Math.Ceiling(643.5 / frames);
    return ms;
  }

  /// <summary>
  /// Half a sine over the jump, cut to whole pixels, doubled and scaled by cos 30 degrees: a peak
  /// of 120 at the middle lifts about 208 px.
  /// </summary>
  internal static float JumpLift(int peak, double t) => (int)(peak * Math.Sin(Math.PI * t)) * 2 * MathF.Cos(MathF.PI / 6);

  void Move(Other o, int x, int y, double seconds, int action)
  {
    // A dash still under way lands before the next move begins.
    if (o.Moving && IsDash(o.MoveAction)) Landed(o);
    o.FromX = o.X; o.FromY = o.Y; o.X = x; o.Y = y;
    o.Moving = true; o.MoveStart = _time; o.MoveSeconds = seconds; o.MoveAction = action;
    o.Pose = 0;
    if (IsMoveKind(action)) o.LastMove = action;
    // Any running action but a held one stops, so the move shows.
    if (!o.ActHold) o.Act = 0;
    // The start-of-move ground effect plays now at the old cell, the end one after the move's time
    // at the new cell.
    GroundFx(o, action, o.FromX, o.FromY, 0, 0);
    GroundFx(o, action, x, y, 1, seconds);
  }

  void UpdateOthers()
  {
    List<uint>? gone = null;
    foreach (var o in _others.Values)
    {
      // A finished move hands over to the next queued one, which starts at the exact second the
      // last ended so consecutive steps do not drift with frame timing.
      if (o.Moving && _time - o.MoveStart >= o.MoveSeconds)
      {
        double ended = o.MoveStart + o.MoveSeconds;
        o.Moving = false;
        if (IsDash(o.MoveAction)) Landed(o);
        if (o.Pending.Count > 0)
        {
          o.Pending.Dequeue()();
          if (o.Moving) o.MoveStart = ended;     // the next step starts where the last one ended
        }
      }
      // An idle character with moves waiting starts the next one now.
      if (!o.Moving && o.Pending.Count > 0) o.Pending.Dequeue()();
      o.Ghosts.RemoveAll(g => g.Until <= _time);
      // Height changes 6 px per 25 ms of elapsed time: a 40 ms frame moves 9.6 px toward the goal.
      float rise = (float)((_time - o.FlyAt) / GameStep * 6);
      o.FlyAt = _time;
      if (o.FlyGoal >= 0 && o.FlyH != o.FlyGoal)
        o.FlyH = o.FlyH < o.FlyGoal ? Math.Min(o.FlyGoal, o.FlyH + rise) : Math.Max(o.FlyGoal, o.FlyH - rise);
      // Far characters are collected and removed after the loop, since the dictionary cannot
      // change while it is enumerated.
      if (Math.Max(Math.Abs(o.X - _hx), Math.Abs(o.Y - _hy)) > ForgetCells) (gone ??= new()).Add(o.Id);
    }
    if (gone != null)
      foreach (var id in gone) _others.Remove(id);
    TestCast();
  }

  // The test switches of the options: "hit:type.damage", "dash:" and "cast:skill.level".
  void TestCast()
  {
    // Every 4 s the nearest player with another player 1 to 3 cells away strikes him with the
    // given type and damage.
    if (_o.FxTest.Length > 0 && _time >= _nextTestCast
      && _o.FxTest.Split(';').FirstOrDefault(t => t.StartsWith("hit:")) is { } hitTest
      && hitTest.Substring(4).Split('.') is [var typeText, var damageText]
      && uint.TryParse(typeText, out uint type) && int.TryParse(damageText, out int damage))
    {
      _nextTestCast = _time + 4;
      var near = _others.Values.Where(o => o.Role != null && !o.Npc).OrderBy(o => Vector2.Distance(Spot(o.X, o.Y), _cam)).ToList();
      foreach (var a in near)
      {
        var victim = near.Where(o => o != a && Math.Max(Math.Abs(o.X - a.X), Math.Abs(o.Y - a.Y)) is >= 1 and <= 3)
          .OrderBy(o => Math.Max(Math.Abs(o.X - a.X), Math.Abs(o.Y - a.Y))).FirstOrDefault();
        if (victim == null) continue;
        Log.Line($"test hit type {type} damage {damage}: '{a.Name}' {a.X},{a.Y} facing {a.Facing} -> '{victim.Name}' {victim.X},{victim.Y}");
        Blow(a.Id, victim.Id, type, damage);
        // The test picture is brought forward to 0.95 s after the blow.
        if (_o.ShotPath.Length > 0) _o.ShotAfter = Math.Min(_o.ShotAfter, _time + 0.95);
        break;
      }
      return;
    }
    // Every 3 s an idle player dashes toward another 4 to 10 cells away, stopping one cell short,
    // through a built packet that goes through Handle like a real one.
    if (_o.FxTest.Length > 0 && _time >= _nextTestCast && _o.FxTest.Split(';').Contains("dash:"))
    {
      _nextTestCast = _time + 3;
      var idle = _others.Values.Where(o => o.Role != null && !o.Npc && !o.Moving).OrderBy(o => Vector2.Distance(Spot(o.X, o.Y), _cam)).ToList();
      foreach (var a in idle)
      {
        var goal = idle.FirstOrDefault(o => Math.Max(Math.Abs(o.X - a.X), Math.Abs(o.Y - a.Y)) is >= 4 and <= 10);
        if (goal == null) continue;
        var packet = new byte[28];
        BitConverter.GetBytes(a.Id).CopyTo(packet, 4);
        BitConverter.GetBytes((ushort)DashMessage).CopyTo(packet, 20);
        BitConverter.GetBytes((ushort)(goal.X - Math.Sign(goal.X - a.X))).CopyTo(packet, 24);
        BitConverter.GetBytes((ushort)(goal.Y - Math.Sign(goal.Y - a.Y))).CopyTo(packet, 26);
        Log.Line($"test dash: '{a.Name}' {a.X},{a.Y} toward '{goal.Name}' {goal.X},{goal.Y}");
        // me is 0 so the built packet is never taken for the watched character's own.
        Handle(new Packet(10010, packet), 0);
        break;
      }
      return;
    }
    // Every 4 s the character nearest the camera casts the given skill and level at the first
    // other one 4 to 12 cells away.
    if (_o.FxTest.Length == 0 || _time < _nextTestCast
      || _o.FxTest.Split(';').FirstOrDefault(t => t.StartsWith("cast:")) is not { } castTest) return;
    _nextTestCast = _time + 4;
    var parts = castTest.Substring(5).Split('.');
    if (!int.TryParse(parts[0], out int skill)) return;
    int level = parts.Length > 1 && int.TryParse(parts[1], out int l) ? l : 0;
    var shown = _others.Values.Where(o => o.Role != null).OrderBy(o => Vector2.Distance(Spot(o.X, o.Y), _cam)).ToList();
    if (shown.Count == 0) return;
    var from = shown[0];
    var to = shown.Skip(1).FirstOrDefault(o => Math.Max(Math.Abs(o.X - from.X), Math.Abs(o.Y - from.Y)) is >= 4 and <= 12);
    if (to == null) return;
    // A 52-byte result for Cast: caster at 4, room cell at 8 and 10, skill and level at 12 and 14,
    // a count of 1 at 16 and the target at 20.
    var d = new byte[52];
    BitConverter.GetBytes(from.Id).CopyTo(d, 4);
    BitConverter.GetBytes((ushort)to.X).CopyTo(d, 8);
    BitConverter.GetBytes((ushort)to.Y).CopyTo(d, 10);
    BitConverter.GetBytes((ushort)skill).CopyTo(d, 12);
    BitConverter.GetBytes((ushort)level).CopyTo(d, 14);
    BitConverter.GetBytes(1).CopyTo(d, 16);
    BitConverter.GetBytes(to.Id).CopyTo(d, 20);
    BitConverter.GetBytes(100).CopyTo(d, 24);
    Log.Line($"test cast {skill}.{level}: '{from.Name}' {from.X},{from.Y} -> '{to.Name}' {to.X},{to.Y}");
    Cast(d);
    // The test picture is brought forward to 0.35 s after the cast.
    if (_o.ShotPath.Length > 0) _o.ShotAfter = Math.Min(_o.ShotAfter, _time + 0.35);
  }

  /// <summary>
  /// The feet pixel of a cell: its pixel plus 16 down.
  /// </summary>
  Vector2 Spot(int x, int y) => _map!.CellToPixel(x, y) + new Vector2(0, 16);

  Vector2 FeetAt(Other o)
  {
    if (!o.Moving) return Spot(o.X, o.Y);
    // A jump's progress runs over its full frames, slightly longer than MoveSeconds, as in Draw.
    double t = o.MoveAction == ActionJump
      ? Math.Clamp((_time - o.MoveStart) * 1000 / (o.JumpFrames * o.JumpMs), 0, 1)
      : Math.Clamp((_time - o.MoveStart) / o.MoveSeconds, 0, 1);
    return Vector2.Lerp(Spot(o.FromX, o.FromY), Spot(o.X, o.Y), (float)t);
  }

  // A flight is either straight between two points in a set time, or a homing chase
  // of its target stepped at the game's tick.
  bool StepFlight(Flight f, int camX, int camY)
  {
    Vector2 at, way;
    if (f.Straight)
    {
      // A straight flight that has run its time lands and is dropped; before its start it waits
      // unseen.
      if (_time >= f.End) { Land(f); return false; }
      if (_time < f.Start) return true;
      at = Vector2.Lerp(f.From, f.To, (float)((_time - f.Start) / Math.Max(0.001, f.End - f.Start)));
      way = f.To - f.From;
    }
    else
    {
      if (!_others.TryGetValue(f.Target, out var target)) { Land(f); return false; }
      // The goal sits 50 px below the target's feet, less any drop, and the flight is drawn 50 px
      // above its position.
      var goal = FeetAt(target) + new Vector2(0, 50 - f.DropY);
      // Catch-up steps at 25 ms ticks, at most 400 a frame; each covers (t * Accel + Speed) * t
      // pixels, t being the flight's age, so speed 400 at 0.1 s moves 40 px.
      for (int i = 0; _time - f.LastStep >= GameStep && i < 400; i++)
      {
        f.LastStep += GameStep;
        double t = f.LastStep - f.Start;
        int dx = (int)goal.X - (int)f.Pos.X, dy = (int)goal.Y - (int)f.Pos.Y;
        int dist = (int)Math.Sqrt(dx * dx + dy * dy);
        int gone = (int)((int)(t * f.Accel + f.Speed) * t);
        // Landing when it reaches or would pass the goal.
        if (dist == 0 || gone >= dist) { Land(f); return false; }
        f.Pos = new Vector2((int)f.Pos.X + dx * gone / dist, (int)f.Pos.Y + dy * gone / dist);
      }
      at = f.Pos - new Vector2(0, 50);
      way = goal - f.Pos;
    }
    // The vertical screen distance counts double in the heading, and the flight's own turn is
    // added.
    float yaw = (way == Vector2.Zero ? 0 : MathF.Atan2(2 * way.Y, way.X)) + f.Turn;
    DrawEffects(f.Run, at.X - camX, at.Y - camY, 0, camX, camY, true, yaw);
    return true;
  }

  void Land(Flight f)
  {
    // Hit effects are delayed by the time still left to HitAt, or play at once when it has passed.
    int ms = (int)Math.Max(0, (f.HitAt - _time) * 1000);
    foreach (var (id, name) in f.Hits)
      if (_others.TryGetValue(id, out var o)) Play(o, name, ms);
  }

  // the watched character's own walk, spread over the server's step time
  Vector2 CameraGoal() => Vector2.Lerp(_segFrom, _segTo, (float)Math.Clamp((_time - _segStart) / ServerStepSeconds, 0, 1));

  void UpdateCamera(double dt)
  {
    if (_map == null) return;
    // The snap happens when the camera is new or more than 4000 px from the watched cell.
    var goal = Spot(_hx, _hy);
    // jump when the camera is new or has been left far behind
    if (!_camSet || Vector2.Distance(goal, _cam) > 4000)
    { _cam = _segFrom = _segTo = goal; _segStart = _time; _camSet = true; return; }
    // Closes 1 - e^(-dt / 0.35) of the gap each frame: at 40 ms, about 10.8%.
    _cam += (CameraGoal() - _cam) * (1 - MathF.Exp(-(float)dt / CameraLag));
  }

  XTex? Texture(string path)
  {
    // A held texture is stamped with this frame so TrimTextures keeps it.
    if (_textures.TryGetValue(path, out var held))
    {
      _textures[path] = (held.tex, _frame);
      return held.tex;
    }
    XTex? tex = null;
    try
    {
      var bytes = _files.Read(path);
      if (bytes != null)
      {
        var (w, h, rgba) = Dds.DecodeAny(bytes);
        tex = new XTex(_dev, w, h, false, SurfaceFormat.Color);
        tex.SetData(rgba);
      }
    }
    catch (Exception e) { Log.Line("picture " + path + ": " + e.Message); }
    // A failure is held as null too, so that path is not read again until trimmed.
    _textures[path] = (tex, _frame);
    return tex;
  }

  // over 400 pictures: the least recently used ones go, down to 350
  void TrimTextures()
  {
    if (_textures.Count <= 400) return;
    // With 420 held, the 70 least recently asked for are candidates; any asked for this frame
    // stay, so more than 350 may remain.
    foreach (var (path, (tex, used)) in _textures.OrderBy(kv => kv.Value.last).Take(_textures.Count - 400 + 50).ToList())
      if (used < _frame)
      {
        tex?.Dispose();
        _textures.Remove(path);
      }
  }

  string? Frame(MapPicture p)
  {
    // The picture's .ani file is parsed once; an unreadable one is held as empty.
    if (!_anis.TryGetValue(p.Ani, out var ani))
    {
      var bytes = _files.Read(p.Ani);
      _anis[p.Ani] = ani = bytes != null ? Ini.Parse(bytes) : new();
    }
    if (!ani.TryGetValue(p.Section, out var sec)) return null;
    int count = sec.TryGetValue("FrameAmount", out var amount) && int.TryParse(amount, out int n) && n > 1 ? n : 1;
    // A single frame, or a picture with no frame time, shows frame 0; mask frames are not drawn.
    int frame = count > 1 && p.FrameMs > 0 ? (int)(_time * 1000 / p.FrameMs) % count : 0;
    if (!sec.TryGetValue("Frame" + frame, out var path) || path.EndsWith(".msk", StringComparison.OrdinalIgnoreCase)) return null;
    return path;
  }

  void Draw()
  {
    var vp = _dev.Viewport;
    _dev.Clear(XColor.Black);
    if (_map == null) return;
    // camX and camY are the map pixel at the view's top-left corner.
    int camX = (int)_cam.X - vp.Width / 2, camY = (int)_cam.Y - vp.Height / 2;
    _batch.Begin(SpriteSortMode.Deferred, null, SamplerState.PointClamp);
    // the background layers, scrolled at their own speeds
    foreach (var layer in _map.Layers)
    {
      // A layer scrolls at its speed in percent: SpeedX 50 moves half as far as the camera.
      int ox = camX * layer.SpeedX / 100, oy = camY * layer.SpeedY / 100;
      // FloorDiv keeps negative offsets on the right tile, where plain division would round toward
      // zero.
      for (int ty = FloorDiv(oy, layer.TileSize); ty <= FloorDiv(oy + vp.Height, layer.TileSize); ty++)
        for (int tx = FloorDiv(ox, layer.TileSize); tx <= FloorDiv(ox + vp.Width, layer.TileSize); tx++)
          if (layer.TilePaths.TryGetValue((int)layer.Tile(tx, ty), out var path) && Texture(path) is { } tile)
            _batch.Draw(tile, new XVector2(tx * layer.TileSize - ox, ty * layer.TileSize - oy), XColor.White);
    }
    int size = _map.TileSize;
    // The visible tile range is clamped to the grid.
    int x0 = Math.Max(0, FloorDiv(camX, size)), y0 = Math.Max(0, FloorDiv(camY, size));
    int x1 = Math.Min(_map.GridW - 1, FloorDiv(camX + vp.Width, size)), y1 = Math.Min(_map.GridH - 1, FloorDiv(camY + vp.Height, size));
    for (int ty = y0; ty <= y1; ty++)
      for (int tx = x0; tx <= x1; tx++)
        if (_map.TilePaths.TryGetValue((int)_map.Grid[ty * _map.GridW + tx], out var path) && Texture(path) is { } tile)
          _batch.Draw(tile, new XVector2(tx * size - camX, ty * size - camY), XColor.White);
    _batch.End();
    DrawGround(camX, camY);

    // Map pictures in view are sorted by cell sum, then by X, and drawn once here; those covering
    // a character are drawn again over him.
    var shown = new List<(MapPicture Pic, XTex Tex, Rectangle Box)>();
    foreach (var pic in _map.Pictures)
    {
      var at = _map.CellToPixel(pic.X, pic.Y);
      int x = (int)at.X - pic.OffX - camX, y = (int)at.Y + 16 - pic.OffY - camY;
      // A coarse cull before the picture's frame is loaded.
      if (x > vp.Width || y > vp.Height || x < -1024 || y < -1024) continue;
      if (Frame(pic) is not { } frame || Texture(frame) is not { } tex) continue;
      var box = new Rectangle(x, y, tex.Width, tex.Height);
      if (box.Intersects(vp.Bounds)) shown.Add((pic, tex, box));
    }
    shown.Sort((a, b) => a.Pic.X + a.Pic.Y == b.Pic.X + b.Pic.Y ? a.Pic.X.CompareTo(b.Pic.X) : (a.Pic.X + a.Pic.Y).CompareTo(b.Pic.X + b.Pic.Y));
    DrawPictures(shown, _ => true);

    // Each entry holds the model, screen feet lifted and on the ground, the cell used for
    // ordering, the motion and frame, the owner, and the ghost copy when it is one.
    var people = new List<(Role Role, float X, float Y, float Ground, int CellX, int CellY, int Facing, int Action, int Frame, Other Who, Ghost? Ghost)>();
    foreach (var o in _others.Values)
    {
      foreach (var g in o.Ghosts)
      {
        var at = _map.CellToPixel(g.X, g.Y) + new Vector2(0, 16);
        float gx = at.X - camX, gy = at.Y - camY;
        if (gx >= -150 && gx <= vp.Width + 150 && gy >= -50 && gy <= vp.Height + 300)
          people.Add((g.Role, gx, gy, gy, g.X, g.Y, g.Facing, g.Action, g.Frame, o, g));
      }
      if (o.Role == null) continue;
      var feet = _map.CellToPixel(o.X, o.Y) + new Vector2(0, 16);
      bool jumping = o.Moving && o.MoveAction == ActionJump;
      double ms = (_time - o.MoveStart) * 1000;
      // Steps and jumps take their frame from the step's own frame time; other moves spread the
      // motion over the move's length.
      bool paced = jumping || o.Moving && IsStep(o.MoveAction);
      float t = !o.Moving ? 1
        : paced ? (float)Math.Clamp(ms / (o.JumpFrames * o.JumpMs), 0, 1)
        : (float)Math.Clamp((_time - o.MoveStart) / o.MoveSeconds, 0, 1);
      var pos = o.Moving ? Vector2.Lerp(_map.CellToPixel(o.FromX, o.FromY) + new Vector2(0, 16), feet, t) : feet;
      float sx = pos.X - camX, sy = pos.Y - camY;
      if (sx < -150 || sx > vp.Width + 150 || sy < -50 || sy > vp.Height + 300) continue;
      int action = o.Moving ? o.MoveAction : Role.ActionStand;
      (int Action, int Frame) now = !o.Moving && o.Act != 0 ? ActNow(o) : (0, -1);
      if (now.Frame < 0) now = !o.Moving && o.Pose != 0 ? PoseNow(o) : (0, -1);
      if (now.Frame >= 0) action = now.Action;
      int frames = o.Role.Frames(action);
      // Paced frames round to the nearest frame; standing characters are offset by id % 7 frames
      // so neighbours do not move in step.
      int frame = paced ? (int)((ms + o.JumpMs / 2.0) / o.JumpMs)
        : o.Moving ? (int)(t * frames)
        : now.Frame >= 0 ? now.Frame
        : (int)(_time * 1000 / FrameMs(action) + o.Id % 7) % frames;
      // The character counts as on his new cell from halfway through a move, for ordering against
      // others and pictures.
      var (cellX, cellY) = !o.Moving || t >= 0.5f ? (o.X, o.Y) : (o.FromX, o.FromY);
      // The lift is the jump arc plus twice the flying height scaled by cos 30 degrees.
      float lift = (jumping ? JumpLift(o.JumpPeak, t) : 0) + o.FlyH * 2 * MathF.Cos(MathF.PI / 6);
      GearTick(o, action, Math.Min(frame, frames - 1));
      people.Add((o.Role, sx, sy - lift, sy, cellX, cellY, o.Facing, action, Math.Min(frame, frames - 1), o, null));
    }

    // the shadow under every character on the ground
    var shadow = Texture(ShadowPicture);
    if (shadow == null && !_shadowNoted)
    {
      _shadowNoted = true;
      Log.Line("no shadow picture (data/pic/Shadow/simpleShadow.dds)");
    }
    if (shadow != null)
    {
      // Shadows are 1.5 times their picture and placed a quarter of their height above the ground
      // line.
      int w = (int)(shadow.Width * ShadowScale), h = (int)(shadow.Height * ShadowScale);
      _batch.Begin(SpriteSortMode.Deferred, BlendState.NonPremultiplied, SamplerState.LinearClamp);
      foreach (var s in people.Where(q => q.Ghost == null))
        _batch.Draw(shadow, new Rectangle((int)(s.X - w / 2f), (int)(s.Ground - h / 4f), w, h), XColor.White * ShadowStrength);
      _batch.End();
    }

    foreach (var run in _mapFx)
      DrawEffects(run, (int)(run.At!.Value.X - camX), (int)(run.At.Value.Y - camY), 0, camX, camY, true);
    // Ground effects that have ended are removed while drawing them.
    _groundFx.RemoveAll(r =>
    {
      var at = r.At ?? Spot(r.Ground!.Value.X, r.Ground.Value.Y);
      return !DrawEffects(r, (int)(at.X - camX), (int)(at.Y - camY), 0, camX, camY, true);
    });

    // back to front; the map pictures that cover a character are drawn again over him
    _drawn.Clear();
    // Characters and copies are drawn by cell sum, then X, matching the order of the map pictures.
    foreach (var p in people.OrderBy(q => q.CellX + q.CellY).ThenBy(q => q.CellX))
    {
      if (p.Ghost != null)
      {
        // Copies are tinted blue and half clear; the effect's colour is set back afterwards since
        // _fx is shared by all drawing.
        var copy = DrawModel(p.Role, p.Facing, p.Action, p.Frame, p.X, p.Y, GhostTint, GhostAlpha);
        _fx.DiffuseColor = Vector3.One;
        if (!copy.IsEmpty) DrawPictures(shown, s => s.Box.Intersects(copy) && s.Pic.Covers(p.CellX, p.CellY));
        _drawn.Add(("copy of " + p.Who.Name, p.X, p.Y, copy));
        continue;
      }
      var box = DrawModel(p.Role, p.Facing, p.Action, p.Frame, p.X, p.Y);
      // A character's own effects that have ended are dropped while drawing them.
      p.Who.Fx.RemoveAll(r => !DrawEffects(r, p.X, p.Y, p.Facing, camX, camY, false));
      if (p.Who.Gear is { } gear)
        foreach (var part in gear.Parts)
        {
          if (!gear.Fx.TryGetValue(part.Name, out var runs) || runs.Count == 0) continue;
          // A gear effect follows its part's named point in the current frame, or the model's
          // origin when there is none.
          var onPart = part.Point.Length > 0 && p.Role.Points(p.Action, p.Frame).TryGetValue(part.Point, out var point) ? ToXna(point) : Matrix.Identity;
          foreach (var gearRun in runs)
            if (!gearRun.Over && !DrawEffects(gearRun, p.X, p.Y, p.Facing, camX, camY, false, null, onPart)) gearRun.Over = true;
        }
      if (!box.IsEmpty) DrawPictures(shown, s => s.Box.Intersects(box) && s.Pic.Covers(p.CellX, p.CellY));
      foreach (var flat in p.Who.Flats) DrawFlat(flat.Name, flat.Start, p.X, p.Y);
      _drawn.Add((p.Who.Name, p.X, p.Y, box));
    }
    // Arrows are launched after the characters are drawn, and flights are drawn over them.
    LaunchShots();
    _flights.RemoveAll(f => !StepFlight(f, camX, camY));
    DrawNames(people.Where(q => q.Ghost == null).Select(q => (q.Who.Name, NameColour(q.Who), q.X, q.Y)));
    DrawGuilds(people.Where(q => q.Ghost == null && q.Who.GuildId != 0 && !q.Who.Npc).Select(q => (q.Who, q.X, q.Y)));
    DrawClans(people.Where(q => q.Ghost == null && q.Who.ClanId != 0 && q.Who.ClanName.Length > 0 && !q.Who.Npc).Select(q => (q.Who, q.X, q.Y)));
    foreach (var n in people.Where(q => q.Ghost == null && q.Who.Noble != null))
      DrawNoble(n.Who, n.X, n.Y, camX, camY);
  }

  // the nobility effect beside the name
  void DrawNoble(Other o, float sx, float sy, int camX, int camY)
  {
    if (_text == null || o.Name.Length == 0 || o.Noble is not { } run) return;
    // The nobility effect sits 10 px right of the name, 25 px above its line, turned by half a
    // turn.
    float x = MathF.Round(sx) + _text.Width(o.Name) / 2 + 10;
    float y = MathF.Round(sy) - NameAbove - NameTop + 1 - 25;
    if (!DrawEffects(run, x, y, 0, camX, camY, true, MathF.PI)) o.Noble = null;
  }

  // a flat status picture from ani/effect.ani over the character
  void DrawFlat(string name, double start, float sx, float sy)
  {
    // The flat picture's frames come from its section of ani/effect.ani, starting after its delay
    // and drawn centred, three quarters of its height above the feet.
    if (!_book.Flats.TryGetValue(name, out var flat)) return;
    if (!_anis.TryGetValue("ani/effect.ani", out var ani))
    {
      var bytes = _files.Read("ani/effect.ani");
      _anis["ani/effect.ani"] = ani = bytes != null ? Ini.Parse(bytes) : new();
    }
    if (!ani.TryGetValue(flat.Ani, out var sec)) return;
    int count = sec.TryGetValue("FrameAmount", out var amount) && int.TryParse(amount, out int n) && n > 0 ? n : 1;
    double ms = (_time - start) * 1000 - flat.Delay;
    if (ms < 0) return;
    int frame = (int)(ms / Math.Max(1, flat.FrameMs)) % count;
    if (!sec.TryGetValue("Frame" + frame, out var path) || Texture(path) is not { } tex) return;
    _batch.Begin(SpriteSortMode.Deferred, BlendState.NonPremultiplied, SamplerState.PointClamp);
    _batch.Draw(tex, new XVector2(MathF.Round(sx + flat.OffsetX - tex.Width / 2), MathF.Round(sy + flat.OffsetY - tex.Height * 3 / 4)), XColor.White);
    _batch.End();
  }

  void DrawNames(IEnumerable<(string Name, NameStyle Style, float X, float Y)> names)
  {
    if (_text == null) return;
    _batch.Begin(SpriteSortMode.Deferred, BlendState.NonPremultiplied, SamplerState.PointClamp);
    foreach (var (name, style, x, y) in names)
    {
      if (name.Length == 0 || NameTexture(name, style) is not { } tex) continue;
      // The name's top is NameAbove px above the feet, raised further by the empty rows the font
      // leaves above its letters.
      _batch.Draw(tex, new XVector2(MathF.Round(x - tex.Width / 2f), MathF.Round(y) - NameAbove - NameTop), XColor.White);
    }
    _batch.End();
  }

  int NameTop => _nameTop ??= TopRow();

  // the first row the pen paints, for a tall pair of letters
  int TopRow()
  {
    // Renders "BH" 24 px wide and returns the first row with any painted pixel plus one, or 0 when
    // nothing is painted.
    byte[] pixels = _text!.Render([(1, "BH", 0xFFFFFFu)], 24, false);
    for (int y = 0; y < _text.Height; y++)
      for (int x = 0; x < 24; x++)
        if (pixels[(y * 24 + x) * 4 + 3] != 0) return y + 1;
    return 0;
  }

  void DrawGuilds(IEnumerable<(Other Who, float X, float Y)> list)
  {
    _rankTitles ??= RankTitles();
    // A guild line needs a known, non-empty guild name; the rank title is empty when the rank has
    // none.
    DrawLines(list.Where(p => _guildNames.TryGetValue(p.Who.GuildId, out var name) && name.Length > 0)
      .Select(p => (_guildNames[p.Who.GuildId], _rankTitles.GetValueOrDefault(p.Who.GuildRank, ""), p.X, p.Y)), GuildAbove);
  }

  void DrawClans(IEnumerable<(Other Who, float X, float Y)> list)
  {
    _clanLeader ??= ResString("STR_FAMILY_RANK_LEADER", "ini/Cn_Res.ini");
    // Only rank 100 shows the leader's title beside the clan name.
    DrawLines(list.Select(p => (p.Who.ClanName, p.Who.ClanRank == 100 ? _clanLeader : "", p.X, p.Y)), ClanAbove);
  }

  string ResString(string key, string file = "ini/Cn_Res.ini")
  {
    // Returns the text after "key=" on the first line that starts with it, or "" when there is
    // none or the file cannot be read.
    foreach (var line in System.Text.Encoding.Latin1.GetString(_files.Read(file) ?? Array.Empty<byte>()).Split('\n'))
      if (line.StartsWith(key + "=")) return line.Substring(key.Length + 1).TrimEnd('\r');
    return "";
  }

  // a white name and a blue title on one line, above the character's name
  void DrawLines(IEnumerable<(string Name, string Title, float X, float Y)> lines, int above)
  {
    if (_text == null) return;
    _batch.Begin(SpriteSortMode.Deferred, BlendState.NonPremultiplied, SamplerState.PointClamp);
    foreach (var (name, title, x, y) in lines)
    {
      // One picture per name and title pair; past 300 the whole cache is emptied.
      string key = name + "\n" + title;
      if (!_guildLines.TryGetValue(key, out var tex))
      {
        if (_guildLines.Count > 300)
        {
          foreach (var old in _guildLines.Values) old?.Dispose();
          _guildLines.Clear();
        }
        int nameW = _text.Width(name), w = nameW + _text.Width(title) + 3, h = _text.Height + 2;
        // A line wider than the text renderer allows is held as null and not drawn.
        if (w <= GdiText.MaxWidth)
        {
          byte[] text = _text.Render([(1, name, 0xFFFFFFu), (1 + nameW, title, 0x6699FFu)], w, true);
          var rgba = new byte[w * h * 4];
          // The rendered text is copied one row down, into a picture two rows taller than the
          // font.
          Buffer.BlockCopy(text, 0, rgba, w * 4, text.Length);
          tex = new XTex(_dev, w, h, false, SurfaceFormat.Color);
          tex.SetData(rgba);
        }
        _guildLines[key] = tex;
      }
      if (tex != null)
        _batch.Draw(tex, new XVector2(MathF.Round(x - tex.Width / 2f), MathF.Round(y) - NameAbove - NameTop - above), XColor.White);
    }
    _batch.End();
  }

  Dictionary<int, string> RankTitles()
  {
    var titles = new Dictionary<int, string>();
    bool inType0 = false;
    foreach (var raw in System.Text.Encoding.Latin1.GetString(_files.Read("ini/synmembertitle.ini") ?? Array.Empty<byte>()).Split('\n'))
    {
      string line = raw.Trim();
      // Reads the lines of [Type0] as "rank title", with ~ standing for a space in the title.
      if (line.StartsWith('[')) inType0 = line == "[Type0]";
      else if (inType0 && line.Split(' ', 2) is [var rankText, var title] && int.TryParse(rankText, out int rank))
        titles[rank] = title.Replace('~', ' ');
    }
    return titles;
  }

  NameStyle NameColour(Other o)
  {
    if (o.Style != NameStyle.Player) return o.Style;
    // Status bit 0 makes the name blink blue every 200 ms; 0x8000 makes it black and 0x4000 red.
    if ((o.Status[0] & 1) != 0 && (long)(_time * 1000 / 200) % 2 == 1) return NameStyle.PlayerBlue;   // blinking
    if ((o.Status[0] & 0x8000) != 0) return NameStyle.PlayerBlack;
    if ((o.Status[0] & 0x4000) != 0) return NameStyle.PlayerRed;
    return NameStyle.Player;
  }

  XTex? NameTexture(string name, NameStyle style)
  {
    if (_names.TryGetValue((name, style), out var held)) return held;
    if (_names.Count > 500)
    {
      foreach (var old in _names.Values) old?.Dispose();
      _names.Clear();
    }
    XTex? tex = null;
    // Three pixels wider than the text; a width of 3 means an empty name, which gets no picture.
    int w = _text!.Width(name) + 3;
    if (w > 3 && w <= GdiText.MaxWidth)
    {
      int h = _text.Height + 2;
      uint colour = style switch {
        NameStyle.Monster or NameStyle.PlayerBlack => 0u,
        NameStyle.PlayerRed => 0xFF0000u,
        NameStyle.PlayerBlue => 0x0000FFu,
        _ => 0xFFFFFFu
      };
      bool outline = style is NameStyle.Player or NameStyle.PlayerRed or NameStyle.PlayerBlue;
      byte[] text = _text.Render([(1, name, colour)], w, outline);
      var rgba = new byte[w * h * 4];
      Buffer.BlockCopy(text, 0, rgba, w * 4, text.Length);
      if (style == NameStyle.PlayerBlack)
      {
        // a grey shade one pixel down and right
        var was = (byte[])rgba.Clone();
        // A grey pixel goes one down and right of each painted pixel whose neighbour there is
        // empty.
        for (int y = 0; y + 1 < h; y++)
          for (int x = 0; x + 1 < w; x++)
          {
            int at = (y * w + x) * 4, below = ((y + 1) * w + x + 1) * 4;
            if (was[at + 3] != 0 && was[below + 3] == 0)
            {
              rgba[below] = 170; rgba[below + 1] = 170; rgba[below + 2] = 170; rgba[below + 3] = 255;
            }
          }
      }
      if (style == NameStyle.Npc)
      {
        // an opaque rim around the letters
        var rim = (byte[])rgba.Clone();
        // Every empty pixel touching a painted one, diagonals included, is made opaque in a copy,
        // so the test always reads the unrimmed picture.
        for (int y = 0; y < h; y++)
          for (int x = 0; x < w; x++)
          {
            if (rgba[(y * w + x) * 4 + 3] != 0) continue;
            bool near = false;
            for (int dy = -1; dy <= 1 && !near; dy++)
              for (int dx = -1; dx <= 1 && !near; dx++)
              {
                int ny = y + dy, nx = x + dx;
                near = ny >= 0 && ny < h && nx >= 0 && nx < w && rgba[(ny * w + nx) * 4 + 3] != 0;
              }
            if (near) rim[(y * w + x) * 4 + 3] = 255;
          }
        rgba = rim;
      }
      tex = new XTex(_dev, w, h, false, SurfaceFormat.Color);
      tex.SetData(rgba);
    }
    return _names[(name, style)] = tex;
  }

  void DrawPictures(List<(MapPicture Pic, XTex Tex, Rectangle Box)> shown, Func<(MapPicture Pic, XTex Tex, Rectangle Box), bool> which)
  {
    _batch.Begin(SpriteSortMode.Deferred, BlendState.NonPremultiplied, SamplerState.PointClamp);
    foreach (var s in shown)
      if (which(s)) _batch.Draw(s.Tex, s.Box, XColor.White);
    _batch.End();
  }

  /// <summary>
  /// Rounds toward minus infinity: FloorDiv(-1, 64) is -1, where -1 / 64 would be 0.
  /// </summary>
  static int FloorDiv(int a, int b) => (int)Math.Floor((double)a / b);

  void Camera(float sx, float sy)
  {
    var vp = _dev.Viewport;
    float pitch = MathHelper.ToRadians(_o.Pitch);
    // An orthographic view from 2000 units away at the pitch angle; the projection puts the world
    // origin on screen pixel sx, sy, so a model at the origin stands on those feet.
    _fx.View = Matrix.CreateLookAt(new Vector3(0, MathF.Cos(pitch), -MathF.Sin(pitch)) * 2000,
      Vector3.Zero, new Vector3(0, 0, -1));
    _fx.Projection = Matrix.CreateOrthographicOffCenter(-sx, vp.Width - sx, sy - vp.Height, sy, 1, 5000);
  }

  /// <summary>
  /// Mirrors X, scales height by ZScale, turns by the facing's angle, then scales the whole model.
  /// </summary>
  Matrix RoleWorld(int facing) => Matrix.CreateScale(-1, 1, _o.ZScale) * Matrix.CreateRotationZ(MathHelper.ToRadians(Dir.Facing(facing))) * Matrix.CreateScale(_o.RoleScale);

  Rectangle DrawModel(Role role, int facing, int action, int frame, float sx, float sy,
    Vector3? tint = null, float alpha = 1)
  {
    var vp = _dev.Viewport;
    Camera(sx, sy);
    _fx.World = RoleWorld(facing);
    _fx.Alpha = alpha;
    _fx.DiffuseColor = tint ?? Vector3.One;
    var wvp = _fx.World * _fx.View * _fx.Projection;
    float minx = float.MaxValue, miny = float.MaxValue, maxx = float.MinValue, maxy = float.MinValue;
    // The depth buffer is cleared for each model so models do not hide one another; their order is
    // set by the back-to-front sort.
    _dev.Clear(ClearOptions.DepthBuffer, XColor.Black, 1, 0);
    _dev.DepthStencilState = DepthStencilState.Default;
    _dev.BlendState = BlendState.AlphaBlend;
    _dev.SamplerStates[0] = SamplerState.LinearWrap;
    // Each mesh is drawn with its own texture and culling; meshes whose picture cannot be loaded
    // are passed over.
    foreach (var pm in role.Pose(action, frame))
    {
      var tex = Texture(pm.Texture);
      if (tex == null) continue;
      _dev.RasterizerState = pm.Phy.TwoSided ? RasterizerState.CullNone : RasterizerState.CullClockwise;
      var verts = new XVert[pm.Positions.Length];
      for (int i = 0; i < verts.Length; i++)
      {
        var q = new Vector3(pm.Positions[i].X, pm.Positions[i].Y, pm.Positions[i].Z);
        verts[i] = new XVert(q, new XVector2(pm.Phy.Uv[i].X, pm.Phy.Uv[i].Y));
        var p = Vector3.Transform(q, wvp);
        minx = MathF.Min(minx, p.X); maxx = MathF.Max(maxx, p.X);
        miny = MathF.Min(miny, p.Y); maxy = MathF.Max(maxy, p.Y);
      }
      var idx = Array.ConvertAll(pm.Phy.Index, i => (int)i);
      _fx.Texture = tex;
      foreach (var pass in _fx.CurrentTechnique.Passes)
      {
        pass.Apply();
        _dev.DrawUserIndexedPrimitives(PrimitiveType.TriangleList, verts, 0, verts.Length, idx, 0, idx.Length / 3);
      }
    }
    // Returns the screen box of every vertex drawn, or an empty box when nothing was; the box
    // decides which map pictures go over him.
    if (minx > maxx) return Rectangle.Empty;
    // Device coordinates -1 to 1 map to 0 to the width, and Y is flipped so +1 is the top row.
    int l = (int)MathF.Floor((minx + 1) / 2 * vp.Width), r = (int)MathF.Ceiling((maxx + 1) / 2 * vp.Width);
    int top = (int)MathF.Floor((1 - maxy) / 2 * vp.Height), bot = (int)MathF.Ceiling((1 - miny) / 2 * vp.Height);
    return new Rectangle(l, top, r - l, bot - top);
  }

  /// <summary>
  /// Copies the sixteen elements in the same order between the two matrix types.
  /// </summary>
  static Matrix ToXna(System.Numerics.Matrix4x4 m) =>
    new(m.M11, m.M12, m.M13, m.M14, m.M21, m.M22, m.M23, m.M24, m.M31, m.M32, m.M33, m.M34, m.M41, m.M42, m.M43, m.M44);

  // Draws one effect at the screen spot: its meshes, its particles and its ribbon trails.
  // False when a one-shot effect has ended.
  bool DrawEffects(EffectRun run, float sx, float sy, int facing, int camX, int camY, bool ground,
    float? yaw = null, Matrix? onPart = null)
  {
    double ms = (_time - run.Start) * 1000;
    // A run whose start is still to come counts as alive.
    if (ms < 0) return true;
    var def = run.Def;
    int frames = _book.Frames(def);
    // Status runs, kept runs and flights loop; others end, which FrameAt reports as null, while a
    // negative frame is alive but not shown this frame.
    var frame = EffectBook.FrameAt(def, frames, ms, run.Status >= 0 || run.Keep || yaw != null);
    if (frame == null) return false;
    if (frame < 0) return true;
    int f = frame.Value, tick = (int)(ms / Math.Max(1, def.FrameInterval));
    var vp = _dev.Viewport;
    Camera(sx, sy);
    // The effect's own offset, then a gear point when given, then either a heading from a flight
    // or the character's facing.
    var world = Matrix.CreateTranslation(def.OffsetX, 0, def.OffsetY)
      * (onPart ?? Matrix.Identity)
      * (yaw is { } turn ? Matrix.CreateScale(-1, 1, _o.ZScale) * Matrix.CreateRotationZ(turn) * Matrix.CreateScale(_o.RoleScale) : RoleWorld(facing));
    var vpMatrix = _fx.View * _fx.Projection;

    for (int i = 0; i < def.Parts.Length; i++)
    {
      var part = def.Parts[i];
      var model = _book.Model(part.Obj);
      if (model == null) continue;
      string? tex = _book.TexturePath(part.Texture);
      var texture = tex == null ? null : Texture(tex);
      if (texture == null) { if (_fxNoted.Add(def.Name + i)) Log.Line($"effect '{def.Name}' part {i}: no picture ({part.Texture} -> {tex})"); continue; }
      var blend = EffectBook.Blend(part.SrcBlend, part.DstBlend);
      _dev.BlendState = blend;
      // Ground effects ignore depth; effects on a character read the depth his model wrote, so his
      // body hides their far side.
      _dev.DepthStencilState = ground ? DepthStencilState.None : DepthStencilState.DepthRead;
      _dev.SamplerStates[0] = SamplerState.LinearWrap;
      foreach (var (phy, mot) in model.Meshes)
      {
        int fr = mot is { Frames: > 0 } ? f % mot.Frames : 0;
        if (!phy.DrawnAt(fr)) continue;
        float alpha = Math.Clamp(phy.AlphaAt(fr), 0f, 1f);
        if (alpha <= 0) continue;
        // a texture cell of the grid, or else a slide per tick
        int cell = phy.CellAt(fr);
        int grid = Math.Max(1, phy.Grid);
        // A grid cell picks part of the texture: cell 6 of a 4 by 4 grid gives 0.5, 0.25; with no
        // cell the texture slides by Step each tick.
        var offset = cell >= 0 ? new System.Numerics.Vector2(cell % grid / (float)grid, cell / grid / (float)grid) : phy.Step * tick;
        var pose = phy.Pose(mot != null ? mot.At(fr) : new[] { System.Numerics.Matrix4x4.Identity });
        var verts = new XVert[pose.Length];
        for (int j = 0; j < verts.Length; j++)
        {
          var v = pose[j];
          verts[j] = new XVert(new Vector3(v.X, v.Y, v.Z),
            new XVector2(phy.Uv[j].X + offset.X, phy.Uv[j].Y + offset.Y));
        }
        if (phy.Index.Length < 3 || verts.Length == 0) continue;
        _dev.RasterizerState = phy.TwoSided ? RasterizerState.CullNone : RasterizerState.CullClockwise;
        _fx.World = world;
        _fx.Texture = texture;
        _fx.Alpha = alpha;
        // Each mesh of each effect part is logged once with its screen extent.
        if (_fxNoted.Add("mesh " + def.Name + i + phy.Name))
        {
          var m = world * vpMatrix;
          var ws = Array.ConvertAll(pose, v => Vector3.Transform(new Vector3(v.X, v.Y, v.Z), m));
          Log.Line($"effect '{def.Name}' part {i} mesh {phy.Name}: frame {fr}, alpha {alpha:0.00}, two-sided {phy.TwoSided}, {phy.Index.Length / 3} triangles, picture {texture.Width}x{texture.Height} ({tex}), blend {part.SrcBlend}/{part.DstBlend}, " +
            $"screen x {(ws.Min(v => v.X) + 1) / 2 * vp.Width:0}..{(ws.Max(v => v.X) + 1) / 2 * vp.Width:0} y {(1 - ws.Max(v => v.Y)) / 2 * vp.Height:0}..{(1 - ws.Min(v => v.Y)) / 2 * vp.Height:0}, depth {ws.Min(v => v.Z):0.000}..{ws.Max(v => v.Z):0.000}");
        }
        var idx = Array.ConvertAll(phy.Index, k => (int)k);
        foreach (var pass in _fx.CurrentTechnique.Passes)
        {
          pass.Apply();
          _dev.DrawUserIndexedPrimitives(PrimitiveType.TriangleList, verts, 0, verts.Length, idx, 0, idx.Length / 3);
        }
      }
      // Alpha is set back so particles and trails are not faded by the last mesh.
      _fx.Alpha = 1;
      // particles: one grid cell each by its age, sized by the model's scale
      foreach (var ep in model.Particles)
      {
        if (ep.Frames.Count == 0 || ep.Frames[f % ep.Frames.Count] is not { } now) continue;
        var (cen, age, radius, xform) = now;
        var full = ToXna(xform) * world;
        var all = full * vpMatrix;
        // The average length of the scale the transforms apply, used to size particle radii on
        // screen.
        float unit = Vector3.TransformNormal(Vector3.One, full).Length() / MathF.Sqrt(3);
        int n = ep.Grid, cw = texture.Width / n, ch = texture.Height / n;
        _batch.Begin(SpriteSortMode.Deferred, blend, SamplerState.LinearClamp,
          DepthStencilState.None, null);
        for (int p = 0; p < cen.Length; p++)
        {
          var q = Vector3.Transform(new Vector3(cen[p].X, cen[p].Y, cen[p].Z), all);
          float x = (q.X + 1) * vp.Width / 2, y = (1 - q.Y) * vp.Height / 2, rad = radius[p] * unit;
          if (rad < 0.5f || x < -rad || y < -rad || x > vp.Width + rad || y > vp.Height + rad) continue;
          // A particle's age from 0 to 1 picks its grid cell: at 4 by 4, age 0.5 gives cell 8.
          int cell = Math.Clamp((int)(age[p] * n * n), 0, n * n - 1);
          _batch.Draw(texture, new Rectangle((int)(x - rad), (int)(y - rad), (int)(2 * rad), (int)(2 * rad)),
            new Rectangle(cell % n * cw, cell / n * ch, cw, ch), XColor.White);
        }
        _batch.End();
      }
      // ribbon trails: the shape's two ends each tick, joined into a strip five steps a tick
      for (int z = 0; z < model.Shapes.Count; z++)
      {
        var sh = model.Shapes[z];
        if (sh.Motion.Length == 0) continue;
        var full = ToXna(sh.Motion[f % sh.Motion.Length]) * world * vpMatrix;
        XVector2 Screen(System.Numerics.Vector3 q)
        {
          var r = Vector3.Transform(new Vector3(q.X, q.Y, q.Z), full);
          return new XVector2((r.X + 1) / 2 * vp.Width + camX, (1 - r.Y) / 2 * vp.Height + camY);
        }
        // Trail ends are kept in map pixels, with the camera added, so the ribbon stays in place
        // while the camera moves.
        var near = ToNum(Screen(sh.A));
        var far = ToNum(Screen(sh.B));
        if (!run.Trails.TryGetValue((i, z), out var trail)) run.Trails[(i, z)] = trail = [];
        if (trail.Count > 0 && Vector2.Distance(trail[^1].Near, near) > TrailBreak) trail.Clear();
        if (trail.Count == 0) trail.Add((near, far));
        else
        {
          var (a, b) = trail[^1];
          // Five points are added between the last pair and the new one each frame, so fast swings
          // stay smooth.
          for (int k = 1; k <= 5; k++) trail.Add((Vector2.Lerp(a, near, k / 5f), Vector2.Lerp(b, far, k / 5f)));
        }
        // At most Length + 1 pairs are kept, the oldest dropped first.
        if (trail.Count > sh.Length + 1) trail.RemoveRange(0, trail.Count - sh.Length - 1);
        if (trail.Count < 2) continue;
        var strip = new XVert[trail.Count * 2];
        for (int k = 0; k < trail.Count; k++)
        {
          // U runs from 0 at the oldest pair to 0.95 at the newest.
          float u = 0.95f * k / (trail.Count - 1);
          strip[k * 2] = new XVert(new Vector3(trail[k].Near.X - camX, trail[k].Near.Y - camY, 0), new XVector2(u, 0));
          strip[k * 2 + 1] = new XVert(new Vector3(trail[k].Far.X - camX, trail[k].Far.Y - camY, 0), new XVector2(u, 1));
        }
        // The matrices are saved and set back so later parts keep the camera set for this effect.
        var pm = _fx.World; var pv = _fx.View; var pp = _fx.Projection;
        _fx.World = Matrix.Identity; _fx.View = Matrix.Identity;
        _fx.Projection = Matrix.CreateOrthographicOffCenter(0, vp.Width, vp.Height, 0, -1, 1);
        _fx.Texture = texture;
        _dev.RasterizerState = RasterizerState.CullNone;
        _dev.DepthStencilState = DepthStencilState.None;
        _dev.BlendState = blend;
        foreach (var pass in _fx.CurrentTechnique.Passes)
        {
          pass.Apply();
          _dev.DrawUserPrimitives(PrimitiveType.TriangleStrip, strip, 0, strip.Length - 2);
        }
        _fx.World = pm; _fx.View = pv; _fx.Projection = pp;
      }
    }
    // Depth and blending are set back for the models that follow.
    _dev.DepthStencilState = DepthStencilState.Default;
    _dev.BlendState = BlendState.AlphaBlend;
    return true;
  }

  static Vector2 ToNum(XVector2 v) => new(v.X, v.Y);

  public void Dispose()
  {
    // Every texture and picture made is released, then the text renderer, the render target,
    // effect, batch, device, game and files.
    foreach (var t in _textures.Values) t.tex?.Dispose();
    foreach (var t in _names.Values) t?.Dispose();
    foreach (var t in _guildLines.Values) t?.Dispose();
    _black?.Dispose();
    _text?.Dispose();
    _rt.Dispose(); _fx.Dispose(); _batch.Dispose(); _dev.Dispose(); _game.Dispose(); _files.Dispose();
  }
}
