/*
 * Rules for painting building pieces. A 4-unit spatial grid finds which building boxes connect to
 * a starting box. Opacity helpers map a saved crystal alpha onto the rendered alpha. Name-based
 * rules decide a piece's paint material, which finishes it accepts and which renderer slots get
 * painted. Connectivity is a breadth-first flood that runs in small steps: Add every box, call
 * Start with a seed id, then call Step until Complete, reading Selected as it grows. The name
 * checks first normalize through PrefabName, so matching works on lowercase names without the
 * clone suffix.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
namespace NaturalPaintLogic
{
    /// <summary>
    /// Axis-aligned box with min corner (X0,Y0,Z0) and max corner (X1,Y1,Z1); Add rejects boxes
    /// whose max is below their min.
    /// </summary>
    internal struct BuildingBox
    {
        internal float X0;internal float Y0;internal float Z0;internal float X1;internal float Y1;internal float Z1;
        internal BuildingBox(float x0,float y0,float z0,float x1,float y1,float z1){X0=x0;Y0=y0;Z0=z0;X1=x1;Y1=y1;Z1=z1;}
        /// <summary>
        /// Overlap test per axis that allows a 0.12 gap, so boxes sitting just apart still count as
        /// touching; e.g. a.X1=2 and b.X0=2.1 pass because 2+0.12 &gt;= 2.1, while b.X0=2.2 fails.
        /// </summary>
        internal bool Touches(BuildingBox b){return X0<=b.X1+.12f&&X1+.12f>=b.X0&&Y0<=b.Y1+.12f&&Y1+.12f>=b.Y0&&Z0<=b.Z1+.12f&&Z1+.12f>=b.Z0;}
    }
    /// <summary>
    /// A box's id is its index in boxes, and cells maps each 4-unit grid cell to the ids of boxes
    /// overlapping it, so a neighbour search only visits boxes in nearby cells.
    /// </summary>
    internal sealed class BuildingConnectivity
    {
        private readonly List<BuildingBox>boxes=new List<BuildingBox>();
        private readonly Dictionary<Tuple<int,int,int>,List<int>>cells=new Dictionary<Tuple<int,int,int>,List<int>>();
        /// <summary>
        /// found marks ids already reached, so each box is selected and queued at most once;
        /// pending holds reached boxes whose neighbours are not scanned yet.
        /// </summary>
        private readonly HashSet<int>found=new HashSet<int>();
        private readonly Queue<int>pending=new Queue<int>();
        internal readonly List<int>Selected=new List<int>();
        /// <summary>
        /// Finished only when no box is waiting and no neighbour scan is half done, since a scan in
        /// progress may still queue boxes.
        /// </summary>
        internal bool Complete=>pending.Count==0&&neighbours==null;
        /// <summary>
        /// Cell index for a coordinate with 4-unit cells; Floor keeps negatives right, so -0.5 maps
        /// to cell -1, not 0.
        /// </summary>
        private static int Cell(float x){return (int)Math.Floor(x/4f);}
        /// <summary>
        /// Yields each cell the box covers once grown by pad on every side; with pad 0.12, a box
        /// ending at x=3.95 also reaches cell 1, because 4.07/4 floors to 1.
        /// </summary>
        private static IEnumerable<Tuple<int,int,int>>Cells(BuildingBox b,float pad){for(int x=Cell(b.X0-pad);x<=Cell(b.X1+pad);x++)for(int y=Cell(b.Y0-pad);y<=Cell(b.Y1+pad);y++)for(int z=Cell(b.Z0-pad);z<=Cell(b.Z1+pad);z++)yield return Tuple.Create(x,y,z);}
        /// <summary>
        /// Rejects NaN or infinite coordinates, checked through their sum, which also trips if the
        /// sum overflows. Also rejects inverted boxes and boxes spanning more than 4096 cells, then
        /// files the new id under every cell it covers. E.g. x from 0 to 8 spans cells 0..2, so 3
        /// cells on that axis.
        /// </summary>
        internal int Add(BuildingBox box){if(float.IsNaN(box.X0+box.Y0+box.Z0+box.X1+box.Y1+box.Z1)||float.IsInfinity(box.X0+box.Y0+box.Z0+box.X1+box.Y1+box.Z1)||box.X1<box.X0||box.Y1<box.Y0||box.Z1<box.Z0||(long)(Cell(box.X1)-Cell(box.X0)+1)*(long)(Cell(box.Y1)-Cell(box.Y0)+1)*(Cell(box.Z1)-Cell(box.Z0)+1)>4096L)throw new InvalidOperationException("Building collision bounds are too large or invalid");int id=boxes.Count;boxes.Add(box);foreach(Tuple<int,int,int>c in Cells(box,0)){List<int>l;if(!cells.TryGetValue(c,out l)){l=new List<int>();cells.Add(c,l);}l.Add(id);}return id;}
        /// <summary>
        /// Resets any earlier traversal, disposing an unfinished scan, and seeds found, the queue
        /// and Selected with the seed; throws for an id Add never returned.
        /// </summary>
        internal void Start(int seed){if(seed<0||seed>=boxes.Count)throw new ArgumentOutOfRangeException("seed");found.Clear();pending.Clear();Selected.Clear();if(neighbours!=null)neighbours.Dispose();neighbours=null;found.Add(seed);pending.Enqueue(seed);Selected.Add(seed);}
        /// <summary>
        /// Scans the cells of the box padded by the touch tolerance, and seen drops ids met in
        /// several cells. The result includes the box itself, which Step skips because it is
        /// already found. The cell lists are read live, so adding boxes while a traversal runs
        /// changes a list mid-enumeration, which makes List throw.
        /// </summary>
        private IEnumerable<int>Neighbours(int id){HashSet<int>seen=new HashSet<int>();foreach(Tuple<int,int,int>c in Cells(boxes[id],.12f)){List<int>l;if(cells.TryGetValue(c,out l))foreach(int n in l)if(seen.Add(n))yield return n;}}
        /// <summary>
        /// The scan of the box being expanded (current) is kept across Step calls, so one call
        /// tests at most one candidate.
        /// </summary>
        private IEnumerator<int>neighbours;private int current;
        /// <summary>
        /// Each call does one unit of work: it starts scanning the next queued box, or ends a scan
        /// without testing anything, or tests one candidate and queues it when it is new and within
        /// touch distance of current. Breadth-first order lists Selected by link distance from the
        /// seed.
        /// </summary>
        internal void Step(){if(neighbours==null){if(pending.Count==0)return;current=pending.Dequeue();neighbours=Neighbours(current).GetEnumerator();}if(!neighbours.MoveNext()){neighbours.Dispose();neighbours=null;return;}int n=neighbours.Current;if(!found.Contains(n)&&boxes[current].Touches(boxes[n])){found.Add(n);Selected.Add(n);pending.Enqueue(n);}}
    }
    internal static class CrystalOpacity
    {
        /// <summary>
        /// Sentinel meaning no saved opacity, so the material's own alpha is used.
        /// </summary>
        internal const float Original=-1f;
        /// <summary>
        /// NaN (the only value unequal to itself), infinity and negatives become the sentinel;
        /// other values are capped at 1, so 1.7 becomes 1 and 0.4 stays 0.4.
        /// </summary>
        internal static float Normalize(float value){return value!=value||float.IsInfinity(value)||value<0?Original:Math.Min(1f,value);}
        /// <summary>
        /// A saved value wins once normalized, otherwise the native alpha is used; e.g. a saved NaN
        /// returns native.
        /// </summary>
        internal static float Alpha(float native,float saved){saved=Normalize(saved);return saved<0?native:saved;}
        /// <summary>
        /// The transparency percent is clamped to 0..100 and inverted into alpha: 30 gives 0.7, and
        /// 150 gives 0.
        /// </summary>
        internal static float FromTransparency(float percent){return 1f-Math.Max(0f,Math.Min(100f,percent))/100f;}
    }
    internal static class MaterialRules
    {
        /// <summary>
        /// Strips every "(Clone)", trims and lowercases, and null becomes empty; e.g.
        /// "Wood_Wall(Clone) " gives "wood_wall".
        /// </summary>
        internal static string PrefabName(string name){return(name??"").Replace("(Clone)","").Trim().ToLowerInvariant();}
        /// <summary>
        /// Thatch counts as a member of the wood family here, so wood checks built on this include
        /// it.
        /// </summary>
        internal static bool IsWood(PaintMaterial kind){return kind==PaintMaterial.Wood||kind==PaintMaterial.CoreWood||kind==PaintMaterial.FineWood||kind==PaintMaterial.Darkwood||kind==PaintMaterial.Ashwood||kind==PaintMaterial.YggdrasilWood||kind==PaintMaterial.Timberwood||kind==PaintMaterial.Scalewood||kind==PaintMaterial.Thatch;}
        internal static bool IsStone(PaintMaterial kind){return kind==PaintMaterial.Stone||kind==PaintMaterial.Marble||kind==PaintMaterial.Grausten;}
        internal static bool IsMetal(PaintMaterial kind){return kind==PaintMaterial.Metal||kind==PaintMaterial.Flametal;}
        private static readonly string[] WoodFurniture=new string[]{"piece_chair","piece_chair02","piece_chair03","piece_chair04","piece_bench01","piece_logbench01","piece_table","piece_table_oak","piece_table_round","piece_workbench","piece_chest_wood","piece_bed","bed","piece_throne01","piece_throne02","piece_cartographytable"};
        /// <summary>
        /// Substrings marking renderer materials that PaintableSlot leaves unpainted.
        /// </summary>
        private static readonly string[] Protected=new string[]{"snow","wet","flame","particle","smoke","ember","spark","glow","cloth","fabric","leather","hide","fur_","pelt","banner","bone","rope"};
        /// <summary>
        /// Broad wood test: "wood" also matches names like darkwood or ashwood, which is why
        /// LabelKind tests the specific woods first.
        /// </summary>
        internal static bool WoodLabel(string name){name=PrefabName(name);return name.Contains("wood")||name.Contains("timber")||name.Contains("stave")||name.StartsWith("scale_")||name.Contains("furniture")||name.StartsWith("chair")||name.StartsWith("workbench")||name.StartsWith("table")||name.StartsWith("coppingblock");}
        internal static bool StoneLabel(string name){name=PrefabName(name);return name.Contains("stone")||name.Contains("marble")||name.Contains("grausten");}
        /// <summary>
        /// Takes an already normalized name, unlike the other label checks.
        /// </summary>
        private static bool MetalLabel(string name){return name.Contains("iron")||name.Contains("metal")||name.Contains("bronze")||name.Contains("copper")||name.Contains("silver")||name.Contains("gold")||name.Contains("chain")||name.Contains("nail")||name.Contains("cage");}
        /// <summary>
        /// The order of the tests settles overlaps: grausten or ashstone before stone, flametal
        /// before the metal words, metal words before any wood, and the specific woods before the
        /// generic wood and stone tests. E.g. "woodiron_beam" contains "iron" and yields Metal,
        /// while "darkwood_beam" yields Darkwood rather than Wood.
        /// </summary>
        internal static PaintMaterial LabelKind(string name)
        {
            name=PrefabName(name);
            if(name.Contains("grausten")||name.Contains("ashstone"))return PaintMaterial.Grausten;if(name.Contains("marble"))return PaintMaterial.Marble;if(name.Contains("flametal"))return PaintMaterial.Flametal;if(name.Contains("crystal")||name.Contains("glass"))return PaintMaterial.Crystal;
            // Ice matches only at the start or after an underscore or space, so a name like
            // "piece_wall" is not caught by the "ice" inside "piece".
            if(name.StartsWith("ice")||name.Contains("_ice")||name.Contains(" ice"))return PaintMaterial.Ice;
            if(MetalLabel(name))return PaintMaterial.Metal;
            if(name.Contains("scalewood")||name.StartsWith("scale_"))return PaintMaterial.Scalewood;if(name.Contains("timberwood")||name.Contains("frostwood")||name.Contains("stave"))return PaintMaterial.Timberwood;if(name.Contains("yggdrasil"))return PaintMaterial.YggdrasilWood;if(name.Contains("ashwood")||name.Contains("blackwood"))return PaintMaterial.Ashwood;if(name.Contains("darkwood")||name.Contains("shingle"))return PaintMaterial.Darkwood;if(name.Contains("corewood")||name.StartsWith("wood_log")||name.StartsWith("wood_pole_log")||name.StartsWith("wood_wall_log")||name=="roundlog")return PaintMaterial.CoreWood;if(name.Contains("finewood"))return PaintMaterial.FineWood;if(name.Contains("thatch")||name.Contains("straw"))return PaintMaterial.Thatch;
            if(StoneLabel(name))return PaintMaterial.Stone;if(WoodLabel(name))return PaintMaterial.Wood;
            return PaintMaterial.Unsupported;
        }
        /// <summary>
        /// Picks a piece's paint material from its support string, prefab name and surface flags.
        /// The bone throne is always excluded, and Marble, Ashstone and Ice supports win outright.
        /// Stone support keeps a specific stone label, otherwise plain Stone.
        /// </summary>
        internal static PaintMaterial Classify(string support,string prefab,bool woodenSurface,bool stoneSurface)
        {
            prefab=PrefabName(prefab);
            if(prefab.Contains("bone_throne"))return PaintMaterial.Unsupported;if(support=="Marble")return PaintMaterial.Marble;if(support=="Ashstone")return PaintMaterial.Grausten;if(support=="Ice")return PaintMaterial.Ice;
            PaintMaterial label=LabelKind(prefab);
            if(support=="Stone")return IsStone(label)?label:PaintMaterial.Stone;
            // These fixed prefab exceptions run before the label is used, because the label would
            // read wood_iron pieces as Metal through "iron".
            if(prefab.StartsWith("wood_iron")||prefab.StartsWith("woodiron"))return PaintMaterial.Wood;
            if(prefab.StartsWith("wood_roof"))return PaintMaterial.Thatch;
            if(prefab=="wood_dragon1")return PaintMaterial.Wood;
            if(prefab=="piece_drawbridge_log")return PaintMaterial.CoreWood;
            if(prefab.StartsWith("piece_dvergr_stake")||prefab.StartsWith("piece_dvergr_sharpstakes")||prefab.StartsWith("piece_dvergr_spiralstair")||prefab=="piece_hexagonal_door")return PaintMaterial.YggdrasilWood;
            if(prefab=="piece_drawbridge"||prefab=="wood_frost_stack")return PaintMaterial.Timberwood;
            // Fine wood becomes plain Wood, so Classify never yields FineWood; any other label
            // except plain Wood is returned as it stands.
            if(label==PaintMaterial.FineWood)return PaintMaterial.Wood;if(label!=PaintMaterial.None&&label!=PaintMaterial.Wood)return label;
            if(support=="Timberwood")return PaintMaterial.Timberwood;if(support=="Iron")return PaintMaterial.Metal;if(support=="Wood"||support=="HardWood"||support=="Ancient"||label==PaintMaterial.Wood)return PaintMaterial.Wood;
            if(Array.IndexOf(WoodFurniture,prefab)>=0)return PaintMaterial.Wood;
            if(woodenSurface&&!stoneSurface)return PaintMaterial.Wood;if(stoneSurface&&!woodenSurface)return PaintMaterial.Stone;return PaintMaterial.Unsupported;
        }
        /// <summary>
        /// Decides whether finish id may go on target. It is refused for a None target or an
        /// invalid id. It is accepted for finish 0 or a finish whose Group equals the target's enum
        /// name. Thatch takes only its own group. Wood-family groups go onto Wood or FineWood
        /// targets, and a FineWood group goes onto any wood target.
        /// </summary>
        internal static bool Accepts(PaintMaterial target,int finish)
        {
            if(target==PaintMaterial.None||!Palette.IsValid(finish))return false;
            if(finish==0||Palette.Get(finish).Group==target.ToString())return true;if(target==PaintMaterial.Thatch||Palette.Get(finish).Group=="Thatch")return false;PaintMaterial fromGroup;
            if(Enum.TryParse(Palette.Get(finish).Group,out fromGroup)&&IsWood(fromGroup)&&((target==PaintMaterial.Wood||target==PaintMaterial.FineWood)||(fromGroup==PaintMaterial.FineWood&&IsWood(target))))return true;
            // Finish ids up to 30 in the Wood or Stone group also cross within their family; e.g.
            // a Wood-group finish 12 on a Darkwood target is accepted, while a Wood-group finish
            // 31 is not.
            return finish<=30&&((Palette.Get(finish).Group=="Wood"&&IsWood(target))||(Palette.Get(finish).Group=="Stone"&&IsStone(target)));
        }
        /// <summary>
        /// Skips names holding a protected word, though "flame" is allowed inside "flametal", and
        /// skips "fire" names that carry no metal word. The label comes from the material name, or
        /// from the renderer name checked the same way when the material yields None. It must fall
        /// in the target's family (wood, stone or metal) or equal the target.
        /// </summary>
        internal static bool PaintableSlot(PaintMaterial target,string material,string renderer)
        {
            if(target==PaintMaterial.None)return false;
            material=PrefabName(material);renderer=PrefabName(renderer);
            foreach(string p in Protected)if(material.Contains(p)&&!(p=="flame"&&material.Contains("flametal")))return false;if(material.Contains("fire")&&!MetalLabel(material))return false;
            PaintMaterial kind=LabelKind(material);
            if(kind==PaintMaterial.None){foreach(string p in Protected)if(renderer.Contains(p)&&!(p=="flame"&&renderer.Contains("flametal")))return false;kind=LabelKind(renderer);}
            if(IsWood(target))return kind==PaintMaterial.None||IsWood(kind);
            if(IsStone(target))return kind==PaintMaterial.None||IsStone(kind);if(IsMetal(target))return kind==PaintMaterial.None||IsMetal(kind);
            return kind==PaintMaterial.None||kind==target;
        }
        /// <summary>
        /// Unity render queues from 3000 up are the transparent range; only Crystal and Ice targets
        /// may paint those.
        /// </summary>
        internal static bool PaintableQueue(PaintMaterial target,int queue){return queue<3000||target==PaintMaterial.Crystal||target==PaintMaterial.Ice;}
        /// <summary>
        /// Help text per material; Wood and FineWood share one text, and other kinds get the
        /// generic prompt.
        /// </summary>
        internal static string Description(PaintMaterial kind)
        {
            switch(kind){case PaintMaterial.Wood:case PaintMaterial.FineWood:return"Wooden walls, floors and furniture, including fine-wood furniture";case PaintMaterial.Stone:return"Stone walls, floors, arches and stairs";case PaintMaterial.CoreWood:return"Core-wood log poles, log beams and rustic drawbridge";case PaintMaterial.Darkwood:return"Darkwood beams, carved pieces, gates and shingle roofs";case PaintMaterial.Ashwood:return"Ashwood walls, floors, beams, doors and stairs";case PaintMaterial.YggdrasilWood:return"Spiral stairs, hexagonal gate and Dvergr wooden defences";case PaintMaterial.Timberwood:return"Deep North timber beams, walls, gate and timber drawbridge";case PaintMaterial.Scalewood:return"Overlapping Scalewood walls, crafted from Timberwood";case PaintMaterial.Marble:return"Black-marble blocks, columns, floors, stairs and furniture";case PaintMaterial.Grausten:return"Grausten stone walls, pillars, floors, roofs and stairs";case PaintMaterial.Metal:return"Iron cage floors and walls, iron gates and Dvergr metal walls";case PaintMaterial.Flametal:return"Flametal pillars, beams and gates";case PaintMaterial.Crystal:return"Crystal wall windows: choose a tint and transparency";case PaintMaterial.Ice:return"Buildable ice blocks";case PaintMaterial.Thatch:return"Wood-built thatch roof pieces only: roofs, corners and ridges";default:return"Choose a colour, then paint the piece";}
        }
        /// <summary>
        /// Menu labels: Wood and FineWood both show as "Wood / Furniture", and unlisted kinds fall
        /// back to the enum name.
        /// </summary>
        internal static string DisplayName(PaintMaterial kind)
        {
            switch(kind){case PaintMaterial.Wood:return"Wood / Furniture";case PaintMaterial.Stone:return"Stone";case PaintMaterial.CoreWood:return"Core Wood";case PaintMaterial.FineWood:return"Wood / Furniture";case PaintMaterial.Darkwood:return"Darkwood / Shingles";case PaintMaterial.Ashwood:return"Ashwood";case PaintMaterial.YggdrasilWood:return"Dvergr Wood (Yggdrasil)";case PaintMaterial.Timberwood:return"Timberwood";case PaintMaterial.Scalewood:return"Scalewood (Timberwood)";case PaintMaterial.Marble:return"Black Marble";case PaintMaterial.Grausten:return"Grausten";case PaintMaterial.Metal:return"Iron / Metal";case PaintMaterial.Flametal:return"Flametal";case PaintMaterial.Crystal:return"Crystal Walls / Windows";case PaintMaterial.Ice:return"Ice Blocks";case PaintMaterial.Thatch:return"Roof Thatch";default:return kind.ToString();}
        }
    }
}
