/*
 * Builds and animates a floating marker in the world: a fixed ground ring, plus a bobbing,
 * spinning group that holds a cylinder stem, a rune mesh made of beams and chosen by key prefix,
 * and an optional caption. Create assembles the hierarchy and materials, and callers then drive
 * the marker through SetTarget and SetVisible. Each LateUpdate fades alpha toward the wanted
 * visibility and reapplies palette colours when the revision or alpha changed. It also smooths the
 * root toward the target and deactivates the object once it has fully faded out. Rune meshes are
 * cached statically and shared, while each marker owns its two materials.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace WeltaVik;

internal sealed class RunicWorldMarker : MonoBehaviour
{
    /// <summary>
    /// Starts true with visibleFraction at zero, so a new marker fades in over its first frames.
    /// </summary>
    bool wantedVisible = true;
    /// <summary>
    /// LateUpdate resets this to -1 whenever alpha moves, so RefreshColour reapplies colours even
    /// when the palette revision is unchanged.
    /// </summary>
    int lastPaletteRevision = -1;
    /// <summary>
    /// Keyed by rune name rather than by the caller's key, so every key that maps to the same rune
    /// shares one mesh.
    /// </summary>
    static readonly Dictionary<string,Mesh> toolMeshes = new(StringComparer.Ordinal);
    static int cameraFrame = -1;
    static Camera frameCamera;
    /// <summary>
    /// Looks up Camera.main at most once per frame, however many markers ask for it.
    /// </summary>
    static Camera FrameCamera(){ if(cameraFrame!=Time.frameCount){ cameraFrame=Time.frameCount; frameCamera=Camera.main; } return frameCamera; }
    string colourKey;
    float phase;
    /// <summary>
    /// Alpha from 0 to 1, stepped at 4 per unscaled second, so a full fade takes about 0.25 s.
    /// </summary>
    float visibleFraction;
    Vector3 desiredWorldPosition;
    Vector3 renderedWorldPosition;
    /// <summary>
    /// SmoothDamp's velocity state, which must persist between frames for the motion to stay
    /// smooth.
    /// </summary>
    Vector3 worldVelocity;
    bool positionInitialized;
    Transform floatGroup;
    Material stemMaterial;
    Material runeMaterial;
    LineRenderer circle;
    TextMesh label;

    internal void SetTarget(Vector3 worldPosition)
    {
        desiredWorldPosition=worldPosition;
        // Snap the first value so a marker never enters from an unrelated origin.
        if(!positionInitialized){ renderedWorldPosition=worldPosition; transform.position=worldPosition; positionInitialized=true; }
    }
    /// <summary>
    /// Showing reactivates the object at once, while hiding only records the wish so that
    /// LateUpdate can fade out before it deactivates.
    /// </summary>
    internal void SetVisible(bool visible){ wantedVisible=visible; if(visible && !gameObject.activeSelf) gameObject.SetActive(true); }

    static Shader PickShader() => Shader.Find("Sprites/Default") ?? Shader.Find("Unlit/Color") ?? Shader.Find("Standard");

    // Cuboid beam from a to b with the given width and depth.
    static void Beam(List<Vector3> v,List<int> t,Vector2 a,Vector2 b,float width,float depth)
    {
        // The side vector is the perpendicular of the axis at half width. Four corners sit at z =
        // -depth/2 and four at +depth/2, and each of the six quads is split into triangles
        // (c0,c1,c2) and (c0,c2,c3). Indices are offset by start so that many beams append to one
        // list.
        var axis=(b-a).normalized;
        var side=new Vector2(-axis.y,axis.x)*(width*0.5f);
        float z=depth*0.5f;int start=v.Count;
        v.Add(new Vector3(a.x-side.x,a.y-side.y,-z));v.Add(new Vector3(a.x+side.x,a.y+side.y,-z));v.Add(new Vector3(b.x+side.x,b.y+side.y,-z));v.Add(new Vector3(b.x-side.x,b.y-side.y,-z));
        v.Add(new Vector3(a.x-side.x,a.y-side.y,z));v.Add(new Vector3(a.x+side.x,a.y+side.y,z));v.Add(new Vector3(b.x+side.x,b.y+side.y,z));v.Add(new Vector3(b.x-side.x,b.y-side.y,z));
        int[,] faces={{0,1,2,3},{7,6,5,4},{4,5,1,0},{3,2,6,7},{0,3,7,4},{5,6,2,1}};
        for(int i=0;i<6;i++)
        {
            int c0=start+faces[i,0],c1=start+faces[i,1],c2=start+faces[i,2],c3=start+faces[i,3];
            t.Add(c0);t.Add(c1);t.Add(c2);t.Add(c0);t.Add(c2);t.Add(c3);
        }
    }
    static Mesh ToolRuneMesh(string key)
    {
        // The first matching ordinal prefix wins and any other key falls back to algiz; for
        // example, "trees_x" gives ingwaz.
        string rune=key.StartsWith("farm",StringComparison.Ordinal)?"berkana":key.StartsWith("trees",StringComparison.Ordinal)?"ingwaz":key.StartsWith("mass",StringComparison.Ordinal)?"tiwaz":key.StartsWith("arena",StringComparison.Ordinal)?"sowilo":key.StartsWith("blueprint_capture",StringComparison.Ordinal)?"othala":key.StartsWith("delete",StringComparison.Ordinal)?"eihwaz":"algiz";
        if(toolMeshes.TryGetValue(rune,out Mesh cached))return cached;
        var vertices=new List<Vector3>();var triangles=new List<int>();
        // The rune is formed only by straight beams; one cached mesh is shared per rune.
        Action<float,float,float,float> c=(x1,y1,x2,y2)=>Beam(vertices,triangles,new Vector2(x1,y1),new Vector2(x2,y2),0.098f,0.14f);
        // Coordinates lie within roughly ±0.5, and every beam is 0.098 wide and 0.14 deep.
        if(rune=="ingwaz"){c(0,.48f,-.36f,0);c(-.36f,0,0,-.48f);c(0,-.48f,.36f,0);c(.36f,0,0,.48f);}
        else if(rune=="berkana"){c(-.26f,-.49f,-.26f,.49f);c(-.26f,.47f,.24f,.26f);c(.24f,.26f,-.26f,.03f);c(-.26f,.03f,.24f,-.23f);c(.24f,-.23f,-.26f,-.49f);}
        else if(rune=="tiwaz"){c(0,-.48f,0,.49f);c(0,.49f,-.35f,.17f);c(0,.49f,.35f,.17f);}
        else if(rune=="sowilo"){c(.25f,.48f,-.25f,.15f);c(-.25f,.15f,.22f,-.13f);c(.22f,-.13f,-.25f,-.48f);}
        else if(rune=="eihwaz"){c(0,-.49f,0,.49f);c(0,.43f,.36f,.16f);c(0,-.44f,-.36f,-.17f);}
        else if(rune=="othala"){c(0,.47f,-.30f,.06f);c(0,.47f,.30f,.06f);c(-.30f,.06f,0,-.26f);c(.30f,.06f,0,-.26f);c(-.12f,-.15f,-.40f,-.47f);c(.12f,-.15f,.40f,-.47f);}
        else {c(0,-.48f,0,.48f);c(0,.07f,-.35f,.43f);c(0,.07f,.35f,.43f);}
        // DontSave keeps the shared mesh out of scene saving and cleanup.
        var mesh=new Mesh{name="Hackheim_3D_Norse_"+rune};mesh.SetVertices(vertices);mesh.SetTriangles(triangles,0);mesh.RecalculateNormals();mesh.RecalculateBounds();mesh.hideFlags=HideFlags.DontSave;toolMeshes[rune]=mesh;return mesh;
    }
    internal static Mesh SharedToolRuneMesh(string key)=>ToolRuneMesh(key);
    internal static GameObject Create(string name,string key,string caption,float seed=0)
    {
        var root=new GameObject(name);root.hideFlags=HideFlags.DontSave;var marker=root.AddComponent<RunicWorldMarker>();marker.colourKey=key;marker.phase=seed;
        // Without any shader the root carries only the component. floatGroup then stays null, so
        // LateUpdate returns right after the colour refresh.
        var shader=PickShader();if(shader==null)return root;
        marker.stemMaterial=new Material(shader){hideFlags=HideFlags.DontSave};marker.runeMaterial=new Material(shader){hideFlags=HideFlags.DontSave};
        // The ground ring is a sibling of the float group, so it does not share its Y rotation.
        var circleGo=new GameObject("StationaryGroundRing");circleGo.transform.SetParent(root.transform,false);marker.circle=circleGo.AddComponent<LineRenderer>();marker.circle.useWorldSpace=false;marker.circle.loop=true;marker.circle.positionCount=64;marker.circle.startWidth=.052f;marker.circle.endWidth=.052f;marker.circle.sharedMaterial=marker.runeMaterial;
        // Places 64 points on a circle of radius 0.59, lifted 0.09 above the root.
        for(int i=0;i<64;i++){float a=i*Mathf.PI*2f/64;marker.circle.SetPosition(i,new Vector3(Mathf.Cos(a)*.59f,.09f,Mathf.Sin(a)*.59f));}
        var floatGo=new GameObject("SmoothlyRotatingRuneAndStem");floatGo.transform.SetParent(root.transform,false);marker.floatGroup=floatGo.transform;
        // The primitive's collider is disabled first because Destroy only takes effect at the end
        // of the frame, so the stem never interferes with physics.
        var stemBody=GameObject.CreatePrimitive(PrimitiveType.Cylinder);stemBody.name="MovingRuneSupport";stemBody.transform.SetParent(floatGo.transform,false);stemBody.transform.localPosition=new Vector3(0,.49f,0);stemBody.transform.localScale=new Vector3(.06f,.40f,.06f);var col=stemBody.GetComponent<Collider>();if(col!=null){col.enabled=false;UnityEngine.Object.Destroy(col);}stemBody.GetComponent<Renderer>().sharedMaterial=marker.stemMaterial;
        var runeGo=new GameObject("Floating3DNorseRuneNoCube");runeGo.transform.SetParent(floatGo.transform,false);runeGo.transform.localPosition=new Vector3(0,1.27f,0);runeGo.AddComponent<MeshFilter>().sharedMesh=ToolRuneMesh(key);runeGo.AddComponent<MeshRenderer>().sharedMaterial=marker.runeMaterial;
        // The label exists only for a non-empty caption, and later code checks label for null
        // accordingly.
        if(!string.IsNullOrEmpty(caption)){var labelGo=new GameObject("CameraFacingLabel");labelGo.transform.SetParent(floatGo.transform,false);labelGo.transform.localPosition=new Vector3(0,2.04f,0);marker.label=labelGo.AddComponent<TextMesh>();marker.label.text=caption;marker.label.fontSize=48;marker.label.characterSize=.068f;marker.label.anchor=TextAnchor.MiddleCenter;}
        // Apply the configured palette immediately; alpha animation then
        // fades the already-coloured rune and line together.
        marker.RefreshColour();
        return root;
    }
    void RefreshColour()
    {
        var palette=Plugin.Instance==null?null:Plugin.Instance.VisualMarkers;
        // Skips the work when there is no plugin or palette, or when nothing has changed since the
        // last apply.
        if(palette==null||lastPaletteRevision==palette.Revision)return;
        lastPaletteRevision=palette.Revision;var c=palette.Get(colourKey);
        // The stem's alpha is capped at 85 percent of the fade, and the rune is tinted 18 percent
        // toward white.
        if(stemMaterial!=null) stemMaterial.color=new Color(c.r,c.g,c.b,visibleFraction*.85f);
        if(runeMaterial!=null){Color r=Color.Lerp(c,Color.white,.18f);r.a=visibleFraction;runeMaterial.color=r;}
        if(circle!=null){Color cc=c;cc.a=visibleFraction;circle.startColor=cc;circle.endColor=cc;}
        if(label!=null){Color tc=c;tc.a=visibleFraction;label.color=tc;}
    }
    void LateUpdate()
    {
        // Unscaled time keeps markers animating while Time.timeScale is zero.
        float target=wantedVisible?1f:0f;float next=Mathf.MoveTowards(visibleFraction,target,Time.unscaledDeltaTime*4f);
        // At dt 0.016 a fade starting from zero gives next = 0.064. Once it settles, Approximately
        // stops the recolouring that would otherwise happen every frame.
        if(!Mathf.Approximately(next,visibleFraction)){visibleFraction=next;lastPaletteRevision=-1;}
        RefreshColour();
        if(floatGroup==null)return;
        // The root ground ring stays anchored to the item in world space.
        if(positionInitialized) { renderedWorldPosition=Vector3.SmoothDamp(renderedWorldPosition,desiredWorldPosition,ref worldVelocity,.115f,80f,Time.unscaledDeltaTime); transform.position=renderedWorldPosition; }
        // Bobs by ±0.13 at 2.7 rad/s and spins at 34 degrees per second. The seed offsets both, so
        // markers created with different seeds drift out of step.
        floatGroup.localPosition=new Vector3(0,Mathf.Sin(Time.unscaledTime*2.7f+phase)*.13f,0);
        floatGroup.localRotation=Quaternion.Euler(0,Time.unscaledTime*34f+phase*43f,0);
        // Copying the camera's rotation keeps the caption facing the viewer.
        var camera=label==null?null:FrameCamera();if(camera!=null&&label!=null)label.transform.rotation=camera.transform.rotation;
        // Deactivation halts LateUpdate until SetVisible(true) turns the object back on.
        if(!wantedVisible&&visibleFraction<=.001f) gameObject.SetActive(false);
    }
    /// <summary>
    /// Only the per-marker materials are destroyed here; the rune mesh is shared through the static
    /// cache.
    /// </summary>
    void OnDestroy(){ if(stemMaterial!=null)Destroy(stemMaterial);if(runeMaterial!=null)Destroy(runeMaterial);}
}
