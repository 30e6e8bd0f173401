/*
 * Loads sprite images out of Unity game data under a root folder. The constructor opens
 * globalgamemanagers, keeps the resource entries for atlas prefabs and for the sprite-dependency
 * document, and parses that XML into a map from (atlas, sprite) to the page holding it. Extract
 * uses the map to pick a page. Page follows object references across asset files to build and
 * cache that page's sprite table and streamed texture location. Extract then copies the sprite's
 * pixel rows from the raw texture file into a padded RGBA image. Opened asset files are cached and
 * shared until Dispose.
 */
using System.Xml.Linq;

namespace DaldaFen.IconCore;

internal sealed class GameAtlas : IDisposable
{
    private readonly string root;
    /// <summary>
    /// Opened asset files keyed by bare file name, case-insensitively, so each file is opened once
    /// and reused by Open and Resolve.
    /// </summary>
    private readonly Dictionary<string, UnityAssetFile> files = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Resource names from globalgamemanagers mapped to the file and path id of the object they
    /// point to.
    /// </summary>
    private readonly Dictionary<string, (UnityAssetFile File, long PathId)> resources = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Parsed pages keyed by the exact atlas name passed to Page.
    /// </summary>
    private readonly Dictionary<string,AtlasPage> pages = new(StringComparer.Ordinal);
    /// <summary>
    /// Maps a logical atlas name and a sprite name to the page name that really holds the sprite,
    /// e.g. ("RefFoo", "x") to "RefFoo_02".
    /// </summary>
    private readonly Dictionary<(string Atlas,string Sprite),string> spritePages=new();

    internal GameAtlas(string root)
    {
        this.root = Path.GetFullPath(root);
        try
        {
            var global = Open("globalgamemanagers");
            long id = global.OfType(0x93).Single();
            using var r = global.Read(id, 0x93);
            int count = r.Count(500_000);
            for (int i = 0; i < count; i++)
            {
                string name = r.String();
                var p = r.Pointer();
                // Only atlas prefabs and the dependencies document are kept. Dictionary.Add throws
                // if two names differ only by case.
                if (name.StartsWith("prefabs/gui/atlas/", StringComparison.OrdinalIgnoreCase) ||
                    name.Equals("gui/data/atlasspritedependencies", StringComparison.OrdinalIgnoreCase))
                    resources.Add(name, Resolve(global, p));
            }
            var deps=Resource("gui/data/atlasspritedependencies");
            using var d=deps.File.Read(deps.PathId,0x31);
            // The first string is read and discarded so the next string read is the XML text.
            d.String();
            foreach(var atlas in XDocument.Parse(d.String()).Root?.Elements("atlas")??Array.Empty<XElement>()){
                var name=(string?)atlas.Attribute("name");
                if(string.IsNullOrWhiteSpace(name))continue;
                // Prefixes "Ref" unless already present, so "Foo" and "RefFoo" both become
                // "RefFoo".
                var logical=name.StartsWith("Ref",StringComparison.Ordinal)?name:"Ref"+name;
                foreach(var page in atlas.Element("unique")?.Elements("index")??Array.Empty<XElement>()){
                    // A page index outside 0 to 99 aborts construction, which keeps the two-digit
                    // page suffix well formed.
                    int v=int.TryParse((string?)page.Attribute("v"),out var n)&&n is>=0and<=99 ? n : throw new InvalidDataException("Invalid atlas page.");
                    // Page 0 keeps the bare logical name; page 3 of "RefFoo" becomes "RefFoo_03".
                    // A later entry for the same sprite overwrites an earlier one.
                    foreach(var sprite in page.Elements("sprite")){var sn=(string?)sprite.Attribute("name");if(sn!=null)spritePages[(logical,sn)]=v==0?logical:$"{logical}_{v:00}";}
                }
            }
        }catch{Dispose();throw;}
    }

    private UnityAssetFile Open(string name)
    {
        // Accepts only a bare file name with no directory part or drive colon, so the file always
        // resolves directly under root.
        if (string.IsNullOrEmpty(name) || name != Path.GetFileName(name.Replace('\\', '/')) || name.Contains(':'))
            throw new InvalidDataException("Unsafe Unity dependency path.");
        if (!files.TryGetValue(name, out var file)) files[name] = file = new(Path.Combine(root, name));
        return file;
    }

    private (UnityAssetFile File,long PathId) Resolve(UnityAssetFile file, UnityAssetFile.Pointer pointer)
    {
        // A zero path id is treated as a null reference. FileId indexes Externals from one, so it
        // may equal Externals.Count.
        if (pointer.PathId == 0 || pointer.FileId < 0 || pointer.FileId > file.Externals.Count)
            throw new InvalidDataException("Invalid Unity reference.");
        // FileId 0 means the referencing file itself. FileId 2 opens the file named by
        // Externals[1], reduced to its bare name.
        return (pointer.FileId == 0 ? file : Open(Path.GetFileName(file.Externals[pointer.FileId - 1].Replace('\\', '/'))), pointer.PathId);
    }

    private (UnityAssetFile File,long PathId) Resource(string name) =>
        resources.TryGetValue(name, out var value) ? value :
        throw new KeyNotFoundException("Local atlas resource unavailable: " + name);

    private AtlasPage Page(string atlas)
    {
        if (pages.TryGetValue(atlas, out var cached)) return cached;
        // The resource key is the page name in lower case, e.g. "RefFoo_03" becomes
        // "prefabs/gui/atlas/reffoo_03".
        var resource = Resource("prefabs/gui/atlas/" + atlas.ToLowerInvariant());
        var components = new List<(UnityAssetFile File, long PathId)>();
        using (var r = resource.File.Read(resource.PathId, 1))
        {
            int count = r.Count(1024);
            for (int i = 0; i < count; i++)
            {
                var ptr = r.Pointer();
                try
                {
                    var component = Resolve(resource.File, ptr);
                    // The Info call is a probe. Components that fail it with InvalidDataException
                    // are dropped silently, so only pointers to the expected type reach the loop
                    // below.
                    component.File.Info(component.PathId, 0x72);
                    components.Add(component);
                }
                catch (InvalidDataException) { }
            }
        }

        foreach (var first in components)
        {
            var seen = new HashSet<(string, long)>();
            var current = first;
            // Follows replacement links at most 16 hops. The seen set turns a loop into an error
            // instead of running until the limit.
            for (int depth = 0; depth < 16; depth++)
            {
                if (!seen.Add((current.File.Path, current.PathId)))
                    throw new InvalidDataException("Cyclic UIAtlas replacement.");
                using var r = current.File.Read(current.PathId, 0x72);
                // Fields are read in stored order, so every field before the replacement pointer
                // must be consumed even when it gets used later.
                r.Pointer(); r.Skip(4);
                var materialReference = Resolve(current.File, r.Pointer());
                r.String();
                using var m = materialReference.File.Read(materialReference.PathId, 0x73);
                // If the referenced object's first string is not "UIAtlas", this component is
                // abandoned and the next one is tried.
                if (m.String() != "UIAtlas") break;
                int width = r.Int(), height = r.Int(); var texture = r.Pointer();
                var sprites = ReadSprites(r);
                r.Float(); var replacement = r.Pointer();
                r.Pointer(); string defaultSprite = r.String();
                // A nonzero replacement redirects to another atlas object. Dimensions and texture
                // of this one are ignored.
                if (replacement.PathId != 0) { current = Resolve(current.File, replacement); continue; }
                if (width < 1 || width > 16_384 || height < 1 || height > 16_384)
                    throw new InvalidDataException("Invalid UIAtlas dimensions.");
                var textureInfo = ReadTexture(ReadMainTexture(Resolve(current.File, texture)));
                if (textureInfo.Width != width || textureInfo.Height != height)
                    throw new InvalidDataException("UIAtlas/texture size mismatch.");
                // The page is cached only after its dimensions match the texture, so a failed page
                // is parsed again on the next request.
                pages[atlas] = new AtlasPage(sprites, defaultSprite, textureInfo);
                return pages[atlas];
            }
        }
        // Reached when no component yields a usable UIAtlas page, including when the component
        // list is empty.
        throw new NotSupportedException("Local UIAtlas layout unavailable: " + atlas);
    }

    internal static Dictionary<string, AtlasSprite> ReadSprites(AssetReader r)
    {
        var sprites = new Dictionary<string, AtlasSprite>(StringComparer.Ordinal);
        int count = r.Count(50_000);
        for (int i = 0; i < count; i++)
        {
            string name = r.String(); int x = r.Int(), y = r.Int(), width = r.Int(), height = r.Int();
            r.Skip(16); int left = r.Int(), right = r.Int(), top = r.Int(), bottom = r.Int();
            bool cut = r.Bool(); r.Align();
            int parentX = r.Int(), parentY = r.Int(), parentWidth = r.Int(), parentHeight = r.Int();
            bool preserveOrientation = r.Bool(); r.Align();
            var sprite = new AtlasSprite(name, x, y, width, height, left, right, top, bottom, cut,
                parentX, parentY, parentWidth, parentHeight, preserveOrientation);
            // Bounds are checked after the record is built because the canvas size comes from the
            // record itself.
            if (x < 0 || y < 0 || width < 1 || height < 1 || width > 16_384 || height > 16_384 ||
                left < 0 || right < 0 || top < 0 || bottom < 0 ||
                sprite.CanvasWidth is < 1 or > 2048 || sprite.CanvasHeight is < 1 or > 2048)
                throw new InvalidDataException("Invalid atlas sprite bounds.");
            // For duplicate names, the first sprite is kept.
            sprites.TryAdd(name, sprite);
        }
        return sprites;
    }

    private (UnityAssetFile File,long PathId) ReadMainTexture((UnityAssetFile File,long PathId) material)
    {
        using var r = material.File.Read(material.PathId, 0x15);
        r.String(); r.Pointer();
        // Skips two string lists, realigning after each one.
        for (int i = 0; i < 2; i++) { int n = r.Count(100_000); for (int j = 0; j < n; j++) r.String(); r.Align(); }
        r.Skip(4); r.Skip(2); r.Align(); r.Skip(4);
        int floats=r.Count(100_000); for(int i=0;i<floats;i++){r.String();r.String();}
        int colours=r.Count(100_000); for(int i=0;i<colours;i++)r.String();
        r.Align();
        int textures = r.Count(100_000);
        for (int i = 0; i < textures; i++)
        {
            string name = r.String(); var p = r.Pointer(); r.Skip(16);
            // Returns the first "_MainTex" entry. Each entry carries 16 further bytes that are
            // skipped.
            if (name == "_MainTex") return Resolve(material.File, p);
        }
        throw new InvalidDataException("UIAtlas material has no texture.");
    }

    private TextureInfo ReadTexture((UnityAssetFile File,long PathId) texture)
    {
        using var r = texture.File.Read(texture.PathId, 0x1c);
        r.String(); r.Skip(1); r.Align();
        int width=r.Int(), height=r.Int(); r.Skip(8);
        int nativeFormat=r.Int(), format=r.Int(); r.Skip(3); r.Align();
        r.String(); r.Skip(1); r.Align(); r.Skip(4);
        int platform=r.Int(), stream=r.Int(); r.Skip(32);
        int palette=r.Count(1024*1024); r.Skip(palette); r.Align();
        int image=r.Count(268_435_456); r.Skip(image); r.Align();
        long offset=r.Long(); uint size=r.UInt(); string path=r.String();
        // Accepts only textures whose pixels are streamed from a separate file with no inline
        // image bytes. The stream must hold at least four bytes per pixel, e.g. a 512×256 texture
        // needs at least 524,288 bytes.
        if (width is < 1 or > 16_384 || height is < 1 or > 16_384 || nativeFormat != 4 || format < 1 || platform != 1 || stream != 2 ||
            image != 0 || offset < 0 || size < (long)width * height * 4)
            throw new NotSupportedException("Unsupported atlas texture layout (expected streamed RGBA32).");
        string fileName = Path.GetFileName(path.Replace('\\', '/'));
        // The stream path must already be a bare file name, because the resolved name is compared
        // back to the original.
        if (fileName != path || string.IsNullOrWhiteSpace(fileName) || fileName.Contains(':'))
            throw new InvalidDataException("Unsafe atlas texture path.");
        string resourcePath=Path.Combine(root,fileName);
        // Fails when the stated byte count would run past the end of the resource file.
        if(offset>new FileInfo(resourcePath).Length-(long)size)throw new InvalidDataException("Atlas texture stream is truncated.");
        return new(resourcePath, offset, width, height);
    }

    internal RgbaImage Extract(string atlas, string spriteName)
    {
        // Redirects to the owning page when the dependencies document lists the sprite. Otherwise
        // the given name is used as the page.
        if(spritePages.TryGetValue((atlas,spriteName),out var owner))atlas=owner;
        var page = Page(atlas);
        // A missing sprite falls back to the page's default sprite, which is drawn under the
        // requested name's page.
        if (!page.Sprites.TryGetValue(spriteName, out var sprite) && !page.Sprites.TryGetValue(page.DefaultSprite, out sprite))
            throw new KeyNotFoundException("Local sprite unavailable: " + atlas + "/" + spriteName);
        if (sprite.Cut || sprite.PreserveOrientation)
            throw new NotSupportedException("Rotated/cut sprite needs an updated atlas renderer.");
        if ((long)sprite.X + sprite.Width > page.Texture.Width || (long)sprite.Y + sprite.Height > page.Texture.Height)
            throw new InvalidDataException("Sprite is outside its texture.");
        var image = new RgbaImage(sprite.CanvasWidth, sprite.CanvasHeight);
        // The share flags let other processes keep writing or deleting the file while it is read.
        using var stream = new FileStream(page.Texture.File, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
        for (int row = 0; row < sprite.Height; row++)
        {
            // Texture rows are stored bottom-up. With a 1024-high texture and sprite Y=10, row 0
            // is read from stored row 1013.
            stream.Position = checked(page.Texture.Offset + ((long)(page.Texture.Height - 1 - sprite.Y - row) * page.Texture.Width + sprite.X) * 4);
            // Each row lands shifted by Top rows and Left columns, leaving the canvas padding
            // around the sprite.
            stream.ReadExactly(image.Pixels.AsSpan(((row + sprite.Top) * image.Width + sprite.Left) * 4, sprite.Width * 4));
        }
        return image;
    }

    /// <summary>
    /// Also run by the constructor on failure. Clearing pages drops cached entries that refer to
    /// the disposed files.
    /// </summary>
    public void Dispose() { foreach (var file in files.Values) file.Dispose(); files.Clear(); pages.Clear(); }
    private sealed record TextureInfo(string File, long Offset, int Width, int Height);
    private sealed record AtlasPage(Dictionary<string, AtlasSprite> Sprites, string DefaultSprite, TextureInfo Texture);
}
