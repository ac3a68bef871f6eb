using System.Text;

namespace ZALBENEX;

/// A map's .DMap: the walk mask and terrain kind of every cell, the ground
/// puzzle it is drawn with, and the objects and background layers placed on it.
public sealed class GameMap
{
	public uint Id { get; private init; }
	public int Width { get; private init; }
	public int Height { get; private init; }
	/// Each cell's terrain kind, read beside the mask; 0 outside the map.
	public int TerrainAt(int x, int y)
		=> x < 0 || y < 0 || x >= Width || y >= Height || Terrain.Length != Mask.Length
			? 0 : Terrain[y * Width + x];

	public int GridW { get; private init; }
	public int GridH { get; private init; }
	public int PixelW => GridW * TileSize;
	public int PixelH => GridH * TileSize;

	/// Cell to pixel: a cell is 64 x 32 pixels, shifted to the map's centre.
	public System.Numerics.Vector2 CellToPixel(float x, float y)
	=> new((x - y) * 32 + PixelW / 2f, (x + y) * 16 - Height * 16 + PixelH / 2f);

	/// Whether a cell is inside the map and free to walk on.
	public bool Walkable(int x, int y)
	=> x >= 0 && y >= 0 && x < Width && y < Height && Mask[y * Width + x] == 0;

	/// The cell under a point.
	public (int X, int Y) PixelToCell(float px, float py)
	{
		// This inverts CellToPixel: wx / 32 is x - y and wy / 16 is x + y, so cell (3, 1) gives a
		// = 2, b = 4 and maps back to (3, 1).
		float wx = px - PixelW / 2f, wy = py + Height * 16 - PixelH / 2f;
		float a = wx / 32, b = wy / 16;
		// Floor rather than a cast, so points left of or above cell 0 go to -1 instead of rounding
		// toward 0.
		return ((int)MathF.Floor((a + b) / 2), (int)MathF.Floor((b - a) / 2));
	}

	/// The route between two cells as a list of step directions, searched
	/// inside the cells' bounding box widened by a margin; null when there is none.
	public List<int>? FindPath(int x0, int y0, int x1, int y1, int margin = 40)
	{
		// The goal must be free. Asking for the same cell gives an empty route, not null.
		if (!Walkable(x1, y1)) return null;
		var path = new List<int>();
		if (x0 == x1 && y0 == y1) return path;
		int minX = Math.Max(0, Math.Min(x0, x1) - margin); // search inside a window of the map
		int minY = Math.Max(0, Math.Min(y0, y1) - margin);
		int maxX = Math.Min(Width - 1, Math.Max(x0, x1) + margin);
		int maxY = Math.Min(Height - 1, Math.Max(y0, y1) + margin);
		int w = maxX - minX + 1, h = maxY - minY + 1;
		// Clamping moves the window past the start only when the start is off the map, so that
		// case ends here. The start cell itself is never tested for walkability.
		if (x0 < minX || y0 < minY || x0 > maxX || y0 > maxY) return null; // start outside the window
		var came = new sbyte[w * h];
		var cost = new int[w * h];
		Array.Fill(came, (sbyte)-1);
		int start = (y0 - minY) * w + (x0 - minX), goal = (y1 - minY) * w + (x1 - minX);
		// 8 marks the start as reached without being a direction (0 to 7). The walk back stops at
		// the start before reading it.
		came[start] = 8;
		var queue = new PriorityQueue<int, int>();
		queue.Enqueue(start, 0);
		while (queue.TryDequeue(out int at, out _))
		{
			if (at == goal) break;
			int ax = at % w + minX, ay = at / w + minY;
			for (int d = 0; d < 8; d++)
			{
				int nx = ax + Dir.X[d], ny = ay + Dir.Y[d];
				if (nx < minX || ny < minY || nx > maxX || ny > maxY || !Walkable(nx, ny)) continue;
				int n = (ny - minY) * w + (nx - minX);
				int step = cost[at] + 1;
				// A cell is queued again only for a strictly cheaper cost. Older entries stay in
				// the queue, and expanding them again relaxes nothing new.
				if (came[n] != -1 && cost[n] <= step) continue;
				came[n] = (sbyte)d;
				cost[n] = step;
				// Every move costs 1 in all eight directions, so chessboard distance never
				// overestimates, and the goal's cost is final when it is first dequeued.
				queue.Enqueue(n, step + Math.Max(Math.Abs(nx - x1), Math.Abs(ny - y1))); // Dijkstra-A* with chessboard distance
			}
		}
		// -1 means the goal was never reached inside the window.
		if (came[goal] == -1) return null;
		int cur = goal;
		while (cur != start)
		{
			int d = came[cur];
			int px = cur % w + minX - Dir.X[d], py = cur / w + minY - Dir.Y[d];
			path.Add(d);
			cur = (py - minY) * w + (px - minX);
		}
		path.Reverse();
		return path;
	}

	/// The nearest free cell to a point, searching outward ring by ring.
	public (int X, int Y)? NearestWalkable(int x, int y, int radius = 5)
	{
		for (int r = 0; r <= radius; r++)
		{
			(int X, int Y)? best = null;
			int bestD = int.MaxValue;
			for (int dy = -r; dy <= r; dy++)
				for (int dx = -r; dx <= r; dx++)
				{
					// Ring r holds only the cells exactly r away by chessboard distance. Among
					// them the smallest squared distance wins, and ties keep the first found in
					// row order. r = 0 tests the point itself.
					if (Math.Max(Math.Abs(dx), Math.Abs(dy)) != r || !Walkable(x + dx, y + dy)) continue;
					if (dx * dx + dy * dy < bestD) { best = (x + dx, y + dy); bestD = dx * dx + dy * dy; }
				}
			if (best is not null) return best;
		}
		return null;
	}

	/// The walk mask, width * height cells, row by row: 0 is free
	public ushort[] Mask { get; private init; } = [];

	/// The terrain kind of each cell, width * height cells, row by row
	public ushort[] Terrain { get; private init; } = [];

	/// The tile edge, in pixels: 256 when no ground tile could be measured
	public int TileSize { get; private init; } = 256;

	/// The ground puzzle's tile codes, GridW * GridH, row by row.
	public ushort[] Grid { get; private init; } = [];

	/// The ground pictures, tile code to path.
	public Dictionary<int, string> TilePaths { get; private init; } = [];

	/// The pictures placed on the map, from picture objects and scenes, in
	/// the order the file lists them.
	public List<MapPicture> Pictures { get; private init; } = [];
	/// The map's background layers.
	public List<MapLayer> Layers { get; private init; } = [];

	public List<string> Notes { get; private init; } = [];

	/// The portal table: three ints a record.
	public List<(int Kind, int X, int Y)> Portals { get; private init; } = [];

	/// Type 10 objects: a name, an id and a radius.
	public List<(string Path, int Id, int Radius)> Effects { get; private init; } = [];

	public GameMap() { }

	public static Dictionary<uint, string> Index(GameFiles files)
	{
		byte[] d = files.Need("ini/GameMap.dat");
		var map = new Dictionary<uint, string>();
		uint count = BitConverter.ToUInt32(d, 0);
		for (int o = 4, i = 0; i < count && o + 8 <= d.Length; i++)
		{
			uint id = BitConverter.ToUInt32(d, o);
			int len = BitConverter.ToInt32(d, o + 4);
			if (len <= 0 || len > 260 || o + 8 + len + 4 > d.Length) break;
			map[id] = Encoding.Latin1.GetString(d, o + 8, len);
			// Each record is an id, a length, the name, then four bytes that are not read. A bad
			// length ends the index, and a repeated id keeps the last name.
			o += 8 + len + 4;
		}
		return map;
	}

	public static GameMap Load(GameFiles files, uint id)
	{
		var index = Index(files);
		if (!index.TryGetValue(id, out string? path))
			throw new InvalidDataException($"map {id} is not in ini/GameMap.dat");
		// the loose .DMap, and failing that the .7z of the same name
		byte[] d = files.Read(Path.ChangeExtension(path, ".DMap"))
			?? Packed(files, Path.ChangeExtension(path, ".7z"), id);
		string puzzle = Text(d, 8, 260);
		int width = BitConverter.ToInt32(d, 268), height = BitConverter.ToInt32(d, 272);
		if (width <= 0 || width > 4096 || height <= 0 || height > 4096)
			throw new InvalidDataException($"map {id}: bad size {width}x{height}");
		// each row is six bytes a cell (mask, terrain, ...) and four more
		int row = width * 6 + 4;
		// The sum is done in long so it cannot wrap before the compare.
		if (276L + (long)height * row > d.Length)
			throw new InvalidDataException($"map {id}: walk grid runs past the file");
		var mask = new ushort[width * height];
		var terrain = new ushort[width * height];
		for (int y = 0; y < height; y++)
			for (int x = 0; x < width; x++)
			{
				mask[y * width + x] = BitConverter.ToUInt16(d, 276 + y * row + x * 6);
				terrain[y * width + x] = BitConverter.ToUInt16(d, 276 + y * row + x * 6 + 2);
			}
		var (gridW, gridH, tile, grid, paths, measured) = ReadPuzzle(files, id, puzzle);
		var map = new GameMap { Id = id, Width = width, Height = height, Mask = mask, Terrain = terrain, GridW = gridW, GridH = gridH, Grid = grid, TilePaths = paths, TileSize = tile };
		if (!measured) map.Notes.Add("no ground tile could be read to measure; 256 assumed");
		int tail = map.ReadObjects(files, d, 276 + height * row);
		map.ReadLayers(files, d, tail, id);
		return map;
	}

	static (int W, int H, int Tile, ushort[] Grid, Dictionary<int, string> Paths, bool Measured) ReadPuzzle(GameFiles files, uint id, string file)
	{
		byte[] d = files.Need(file);
		// Files under 272 bytes get an empty magic and fail the check below.
		string magic = d.Length < 272 ? "" : Text(d, 0, 8);
		if (magic is not ("PUZZLE2" or "PUZZLE"))
			throw new NotSupportedException($"map {id}: {file} is not a puzzle this build reads");
		string pic = Text(d, 8, 256);
		int w = BitConverter.ToInt32(d, 264), h = BitConverter.ToInt32(d, 268);
		if (w <= 0 || w > 1024 || h <= 0 || h > 1024 || 272 + w * h * 2 > d.Length)
			throw new InvalidDataException($"map {id}: bad puzzle {w}x{h}");
		var grid = new ushort[w * h];
		for (int i = 0; i < grid.Length; i++) grid[i] = BitConverter.ToUInt16(d, 272 + i * 2);
		// the tile codes name their pictures through the puzzle's ini:
		// section Puzzle<n>, key Frame0
		var paths = new Dictionary<int, string>();
		var sections = Ini.Parse(files.Need(pic));
		foreach ((string key, var v) in sections)
		{
			if (!key.StartsWith("Puzzle", StringComparison.OrdinalIgnoreCase)
				|| !int.TryParse(key.AsSpan(6), out int n) || !v.TryGetValue("Frame0", out string? fr)) continue;
			paths[n] = fr;
		}
		// the tile edge is the first ground picture that decodes
		int tile = 0;
		// Codes are tried in first-seen order. A picture that is missing or throws while decoding
		// just moves on to the next.
		foreach (ushort t in grid.Distinct())
			if (paths.TryGetValue(t, out string? c) && files.Read(c) is { } dds)
				try { tile = Dds.DecodeAny(dds).Item1; break; } catch (Exception) { }
		// 0 here means nothing decoded, so 256 stands in and Measured reports false.
		return (w, h, tile > 0 ? tile : 256, grid, paths, tile > 0);
	}

	/// The background-layer table after the objects: a count, then 284-byte
	/// records holding two follow speeds (0 to 100) and the layer's puzzle.
	private void ReadLayers(GameFiles files, byte[] d, int o, uint id)
	{
		// o is -1 when the object table could not be read to its end, and then no layers are read.
		if (o < 0 || o + 4 > d.Length) return;
		int count = BitConverter.ToInt32(d, o);
		if (count == 0) return;
		if (count < 0 || count > 16 || o + 4 + (long)count * 284 > d.Length)
		{ Notes.Add($"background layer count {count} does not fit the file: none read"); return; }
		for (int n = 0, p = o + 4; n < count; n++, p += 284)
		{
			// Record layout: speeds at +8 and +12, then the puzzle name in the 260 bytes from +24,
			// 284 bytes in all.
			int speedX = BitConverter.ToInt32(d, p + 8), speedY = BitConverter.ToInt32(d, p + 12);
			string puzzle = Text(d, p + 24, 260);
			if (puzzle.Length == 0) continue;
			if (speedX is < 0 or > 100 || speedY is < 0 or > 100)
				Notes.Add($"background layer {puzzle}: follow speed {speedX}/{speedY} is not 0-100, left out");
			else
				try
				{
					var (gw, gh, tile, grid, paths, _) = ReadPuzzle(files, id, puzzle);
					Layers.Add(new MapLayer(gw, gh, tile, grid, paths, speedX, speedY));
				}
				catch (Exception e) { Notes.Add($"background layer {puzzle} not read: {e.GetType().Name}"); }
		}
	}

	/// The first .DMap inside a map's .7z.
	internal static byte[] Packed(GameFiles files, string name, uint id)
	{
		using var a = SharpCompress.Archives.SevenZip.SevenZipArchive.Open(new MemoryStream(files.Read(name)
			?? throw new NotSupportedException($"map {id}: neither its .DMap nor {name} is in the game folder")));
		using Stream s = a.Entries.FirstOrDefault(e => !e.IsDirectory
				&& (e.Key?.EndsWith(".DMap", StringComparison.OrdinalIgnoreCase) ?? false))?.OpenEntryStream()
			?? throw new InvalidDataException($"map {id}: {name} holds no .DMap");
		var m = new MemoryStream();
		s.CopyTo(m);
		return m.ToArray();
	}

	/// The portal table (a count, then three ints a record) and the object
	/// table after it: a count, then records of type 4 (picture), 1 (scene),
	/// 15 and 10, each of its own size. Returns where the table ends, or -1
	/// when it could not be read to the end.
	private int ReadObjects(GameFiles files, byte[] d, int o)
	{
		if (o + 4 > d.Length) return -1;
		int portals = BitConverter.ToInt32(d, o);
		// The sum is done in long so a large count cannot wrap past the length check.
		if (portals < 0 || o + 4 + (long)portals * 12 > d.Length)
		{ Notes.Add($"portal count {portals} runs past the file: no portals or objects read"); return -1; }
		for (int i = 0; i < portals; i++)
			Portals.Add((BitConverter.ToInt32(d, o + 4 + i * 12), BitConverter.ToInt32(d, o + 8 + i * 12),
				BitConverter.ToInt32(d, o + 12 + i * 12)));
		o += 4 + 12 * portals;
		if (o + 4 > d.Length) return -1;
		int count = BitConverter.ToInt32(d, o);
		o += 4;
		bool rest = false;
		var left = new Dictionary<int, int>();
		for (int i = 0; i < count && o + 4 <= d.Length; i++)
		{
			int type = BitConverter.ToInt32(d, o);
			int stride = type switch { 4 => 420, 1 => 272, 15 => 280, 10 => 76, _ => 0 };
			// An unknown type has no stride to skip by, so everything after it, layers included,
			// is left unread.
			if (stride == 0 || o + stride > d.Length)
			{ Notes.Add($"object {i} of {count} has type {type}, not known: the rest of the list is not read"); rest = true; break; }
			int I(int at) => BitConverter.ToInt32(d, o + at);
			if (type == 4)
				Pictures.Add(new(Text(d, o + 4, 260), Text(d, o + 264, 128),
					I(392), I(396), I(400), I(404), I(408), I(412), I(416)));
			else if (type == 1) ReadScene(files, Text(d, o + 4, 260), I(264), I(268));
			else if (type == 10)
				Effects.Add((Text(d, o + 4, 64), BitConverter.ToInt32(d, o + 68), BitConverter.ToInt32(d, o + 72)));
			else left[type] = left.GetValueOrDefault(type) + 1;
			o += stride;
		}
		foreach ((int t, int n) in left) Notes.Add($"{n} objects of type {t} ({(t == 15 ? "sounds" : "3D effects")}) not shown");
		return rest ? -1 : o;
	}

	private void ReadScene(GameFiles files, string path, int x, int y)
	{
		List<MapPicture>? parts = SceneParts(files, path, x, y);
		if (parts is null) { Notes.Add("scene file missing: " + path); return; }
		Pictures.AddRange(parts);
	}

	/// A scene file's pictures, placed at the scene's position: a count,
	/// then one 356-byte record per picture (path, name, then int fields),
	/// each followed by 12 bytes per cell of its width * height. Null when
	/// the file is missing.
	public static List<MapPicture>? SceneParts(GameFiles files, string path, int x, int y)
	{
		byte[]? s = files.Read(path);
		if (s is null || s.Length < 4) return null;
		var parts = new List<MapPicture>();
		int o = 4;
		int I(int at) => BitConverter.ToInt32(s, o + 320 + at * 4);
		for (int c = BitConverter.ToInt32(s, 0); c > 0 && o + 356 <= s.Length; c--)
		{
			int w = I(3), h = I(4);
			parts.Add(new(Text(s, o, 256), Text(s, o + 256, 64), x + I(6), y + I(7),
				w, h, -I(0), -I(1), I(2)));
			// A negative width * height counts as no cells.
			o += 356 + Math.Max(0, w * h) * 12;
		}
		return parts;
	}

	static string Text(byte[] b, int at, int max)
	{
		// Reads up to max bytes, cut at the first zero. at + max must lie inside b, or IndexOf
		// throws.
		int z = Array.IndexOf(b, (byte)0, at, max);
		return Encoding.Latin1.GetString(b, at, (z < 0 ? at + max : z) - at);
	}
}

/// One DMap background layer: a puzzle grid that repeats at its own size,
/// and the two speeds (0 to 100) it follows the view at.
public sealed record MapLayer(int GridW, int GridH, int TileSize, ushort[] Grid,
	Dictionary<int, string> TilePaths, int SpeedX, int SpeedY)
{
	public int PixelW => GridW * TileSize;
	public int PixelH => GridH * TileSize;

	/// <summary>
	/// C# % keeps the sign, so adding the size and taking % again also wraps negative indices: tx =
	/// -1 with GridW = 4 gives 3.
	/// </summary>
	public ushort Tile(int tx, int ty) => Grid[((ty % GridH) + GridH) % GridH * GridW + ((tx % GridW) + GridW) % GridW];
}
