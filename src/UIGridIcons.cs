/*
 * Keeps pooled SpriteRenderer icons on grid node coordinates, grouped by LifeSpan so that each
 * group can be cleared on its own. OnLMAwake must run first: it creates one GridIcons per
 * LifeSpan, loads a sprite for each Icon and pre-creates 512 inactive renderers. OnLevelStart then
 * gives every grid node an empty list in each group's iconDict, and DrawIcon refuses any coord
 * without one. Drawing reuses a matching visible icon or takes a renderer from the pool. Clearing
 * is mark-and-sweep: SetIconsDirty flags icons, and ClearDirtyIcons hides them and unlinks them
 * from both lists. Each hidden IconRenderer hands itself back through ReturnIconRenderer, straight
 * away or after its fade-out.
 */
using System;
using System.Collections;
using UnityEngine;
using System.Collections.Generic;
using Syvebex.Common;

public class UIGridIcons : MonoBehaviour
{
    /********
     * Public
    ********/
    [SerializeField]
    private Sprite missingSprite = null;

	/// <summary>
	/// Fills iconsByLifeSpan with one GridIcons per LifeSpan below MAX, so later indexer lookups
	/// with a real LifeSpan succeed. A second call would throw, because Dictionary.Add rejects keys
	/// that are already present.
	/// </summary>
	public void OnLMAwake()
	{
		for(int i = 0; i < (int)LifeSpan.MAX; ++i)
			iconsByLifeSpan.Add((LifeSpan)i, new GridIcons());

		// Loads a sprite by name for every Icon value below MAX.
		for(int i = 0; i < (int)Icon.MAX; ++i)
		{
			// The asset path is "Icons/TEX_" plus the enum member's name, so renaming an Icon
			// member changes which Resources asset is loaded.
			var sprite = Resources.Load<Sprite>("Icons/TEX_" + (Icon)i);
			// A missing asset is logged and replaced by missingSprite, so every Icon below MAX
			// still gets a key in sprites for DrawIcon to index.
			if(sprite == null)
			{
				Debug.LogError("Missing Sprite for Icon " + (Icon)i, this.gameObject);
				sprite = missingSprite;
			}
			sprites.Add((Icon)i, sprite);
		}

		// Pre-warms the pool; past these 512, GetNextIconRenderer creates renderers one at a time
		// on demand.
		AddIconRenderers(512);
	}

    public void OnLevelStart()
    {
        // Hides everything immediately first, so renderers go back to the queue while the coord
        // lists they remove themselves from still exist.
        ClearAllIcons(LifeSpan.MAX, true);
        foreach(var gridIcon in iconsByLifeSpan.Values)
        {
            gridIcon.iconList.Clear();
            gridIcon.iconDict.Clear();
            // One slot per node coord and life span; icons can only be drawn on nodes that exist
            // when this runs.
            foreach(var node in GM.Inst.Grid.Nodes)
                gridIcon.iconDict.Add(node.Coord, new List<IconRenderer>());
        }
    }

    public void Cleanup()
    {
        // Same teardown as OnLevelStart but leaves iconDict empty, so DrawIcon logs and returns
        // null until OnLevelStart runs again.
        ClearAllIcons(LifeSpan.MAX, true);
        for(int i = 0; i < (int)LifeSpan.MAX; ++i)
        {
            var gridIcon = iconsByLifeSpan[(LifeSpan)i];
            gridIcon.iconList.Clear();
            gridIcon.iconDict.Clear();
        }
    }

    /// <summary>
    /// Each renderer is a child of this object, lies flat (rotated 90 degrees about X), starts
    /// inactive and carries ReturnIconRenderer as its return callback. The name suffix is the
    /// current queue size, so names can repeat after renderers have been dequeued.
    /// </summary>
    public void AddIconRenderers( int count )
    {
        for(int i = 0; i < count; ++i)
        {
            var renderer = new GameObject("IconRenderer_" + availableIconRenderers.Count).AddComponent<SpriteRenderer>();
            renderer.transform.SetParent(this.transform);
            renderer.transform.rotation = Quaternion.Euler(90,0,0);
            renderer.gameObject.SetActive(false);
            availableIconRenderers.Enqueue(new IconRenderer(renderer, this.ReturnIconRenderer));
        }
    }


    /*********
     * Private
    *********/
    #region Private
    #region Fields
    private Dictionary<Icon, Sprite> sprites = new Dictionary<Icon, Sprite>();

    // Grid Icons can have multiple icons per coord, they are guaranteed to have a slot in the iconDict for each X,Z-Coord in use
    // This allows us to do faster lookups when checking for duplicates or needing to clear all icons from a node
    private Dictionary<LifeSpan, GridIcons> iconsByLifeSpan = new Dictionary<LifeSpan, GridIcons>();

    // For icon pooling
    private Queue<IconRenderer> availableIconRenderers = new Queue<IconRenderer>();
    #endregion

    /// <summary>
    /// When the pool is empty it grows by exactly one, so a draw never fails for lack of renderers.
    /// </summary>
    private IconRenderer GetNextIconRenderer()
    {
        if(availableIconRenderers.Count == 0)
            AddIconRenderers(1);

        return availableIconRenderers.Dequeue();
    }

    /// <summary>
    /// Called by IconRenderer once it is hidden. It removes the renderer from its coord list if
    /// that slot still exists; ClearDirtyIcons usually removed it already, and List.Remove then
    /// just returns false.
    /// </summary>
    private void ReturnIconRenderer( IconRenderer iconRenderer )
    {
        GridIcons gridIcon;
        if(iconsByLifeSpan.TryGetValue(iconRenderer.LifeSpan, out gridIcon))
            if(gridIcon.iconDict.ContainsKey(iconRenderer.Coord))
                iconsByLifeSpan[iconRenderer.LifeSpan].iconDict[iconRenderer.Coord].Remove(iconRenderer);

        // The Contains check, a linear scan of the queue, stops a renderer from being queued twice
        // if it is returned again while already pooled.
        if(!availableIconRenderers.Contains(iconRenderer))
        {
            // Clears the removal flag and resets the pose so the renderer starts neutral; Show
            // still sets position and rotation again through SetCoord and SetUpDir.
            iconRenderer.flaggedForRemoval = false;
            iconRenderer.Transform.rotation      = Quaternion.identity;
            iconRenderer.Transform.localPosition = Vector3.zero;
            availableIconRenderers.Enqueue(iconRenderer);
        }
    }
    #endregion


    /**************
     * Draw Methods
    **************/
    #region Draw Methods
	public void DrawNodeIcons( Dictionary<Vector3Int, CoordTargetInfo> nodesToIcon, Icon icon, int renderOrder, bool immediate = false,
                               CommonGraphic color = CommonGraphic.Default, float alpha = 1f, LifeSpan lifeSpan = LifeSpan.SelectionPhase,
                               IconEffect iconEffect = IconEffect.None )
	{
		// Only the keys are used; the CoordTargetInfo values play no part here. Coords with no
		// grid node are logged and skipped.
		foreach(var keyPair in nodesToIcon)
        {
            Node n;
            if(GM.Inst.Grid.TryGetNodeAtCoord(keyPair.Key, out n))
                DrawIcon(keyPair.Key, icon, renderOrder, immediate,
                         color: color, alpha: alpha, lifeSpan: lifeSpan, iconEffect: iconEffect);
            else
                Debug.LogError("Attempting to draw Grid Icon where there is no node");
        }
	}


    /// <summary>
    /// Returns null if OnLevelStart gave this coord no slot in the life span's iconDict. The
    /// duplicate scan walks the life span's whole iconList, not just the coord's list. It matches a
    /// visible icon with the same Icon, coord, final colour and up direction. A match is unflagged,
    /// so drawing it again between SetIconsDirty and ClearDirtyIcons keeps it alive through the
    /// sweep.
    /// </summary>
    public IconRenderer DrawIcon( Vector3Int coord, Icon icon, int renderOrder = 0, bool immediate = false, Vector3? upDir = null, 
                                  CommonGraphic color = CommonGraphic.Default, float alpha = 1f, float fadeTime = 0.15f,
                                  LifeSpan lifeSpan = LifeSpan.SelectionPhase, IconAnimData animData = default(IconAnimData), IconEffect iconEffect = IconEffect.None )
    {
        GridIcons gridIcon = iconsByLifeSpan[lifeSpan];
        if(!gridIcon.iconDict.ContainsKey(coord))
        {
            Debug.LogError(string.Format("UIGridIcons could not find Coord {0} for Grid Icon {1}", coord, icon));
            return null;
        }

        // See if an icon of the same variety already exists on the location
        var gridIconList = gridIcon.iconList;
        int iconCount = gridIconList.Count;
        for(int i = 0; i < iconCount; ++i)
        {
            IconRenderer iconRenderer = gridIconList[i];
            if(iconRenderer.IsVisible && iconRenderer.Icon == icon && Util.V3ICOMPARER.Equals(iconRenderer.Coord, coord) &&
               iconRenderer.targetColor == Util.ToColor(color).RepA(alpha))
            {
                Vector3 iRendDir = iconRenderer.UpDir;
                // A null upDir is compared as Dir.Up, which is the UpDir that SetUpDir stores when
                // it receives the NULL_V3I sentinel.
                Vector3? nnUpDir = upDir != null ? upDir : (Vector3)Util.ToVector3Int(Dir.Up);
                if(iRendDir == nnUpDir)
                {
                    // Found an Icon easy
                    iconRenderer.flaggedForRemoval = false;
                    iconRenderer.SetCoord(coord);
                    iconRenderer.SetUpDir( upDir != null ? upDir.Value : Util.NULL_V3I );
                    return iconRenderer;
                }
            }
        }

        // We didn't find an icon with the same texture already present, so create one
        var newIcon = GetNextIconRenderer();
        // sprites only has keys below Icon.MAX, so icon must be a real member. Show also fixes
        // LifeSpan, which ClearDirtyIcons and ReturnIconRenderer use later to find the icon's
        // lists.
        newIcon.Show(coord, sprites[icon], icon, fadeTime, renderOrder, immediate, upDir, Util.ToColor(color).RepA(alpha), lifeSpan, animData, iconEffect);

        newIcon.flaggedForRemoval = false;
        gridIcon.iconList.Add(newIcon);
        // iconList and the coord list must stay in step, because the sweep removes from both.
        gridIcon.iconDict[coord].Add(newIcon);
        return newIcon;
    }

    /// <summary>
    /// Draws the icon with dir as its up direction, turns it to face -dir and lifts it. For
    /// example, dir (1,0,0) with distance 0.4 moves it by (0.4, 0.5, 0) from its coord position.
    /// DrawIcon resets the position through SetCoord on both the new and the reused path, so the
    /// offset never stacks.
    /// </summary>
    public IconRenderer DrawUprightIcon( Vector3Int coord, Icon icon, Vector3 dir, float distance = 0.4f,
                                         int renderOrder = 0, CommonGraphic color = CommonGraphic.Default, LifeSpan lifeSpan = LifeSpan.SelectionPhase )
    {
	    var icR = DrawIcon( coord, icon, renderOrder, upDir: dir, color: color, lifeSpan: lifeSpan );

        var xForm = icR.Transform;
        xForm.forward = -dir;
        xForm.position += (Vector3.up * 0.5f + dir * distance);

        return icR;
    }
    public IconRenderer DrawOverheadIcon( Vector3Int coord, Icon icon, Transform actorXform, float heightOffset,
                                          float scaleOffset = 0.5f, float angle = 90f, int renderOrder = 0, bool immediate = false, Vector3? upDir = null, 
                                          CommonGraphic color = CommonGraphic.Default, float alpha = 1f, float fadeTime = 0.15f,
                                          LifeSpan lifeSpan = LifeSpan.SelectionPhase, IconAnimData animData = default(IconAnimData), IconEffect iconEffect = IconEffect.None )
	{
		var icR = DrawIcon( coord, icon, renderOrder, immediate, upDir, color, alpha, fadeTime, lifeSpan, animData, iconEffect );

		// Moves the icon to heightOffset with RepY and adds a tilt of angle degrees about the left
		// axis on top of the rotation set by SetUpDir.
		icR.Transform.position = icR.Transform.position.RepY( heightOffset );
		icR.Transform.rotation *= Quaternion.AngleAxis( angle, Vector3.left );
  
        // The icon is parented to this object before scaling, so scaleOffset is relative to the
        // manager. It is then reparented to the actor with the parent setter, which keeps its
        // world pose. Hide later reparents it back to this object.
        icR.Transform.SetParent(this.transform);
        icR.Transform.localScale = Vector3.one * scaleOffset;
        
        if(actorXform != null)
	        icR.Transform.parent = actorXform;
	    
	    return icR;
	}
    #endregion


    /**********
     * ClearAll
    **********/
    #region ClearAll
    public void SetIconsDirty( LifeSpan lifeSpan )
    {
        // Mark phase only: nothing is hidden until ClearDirtyIcons runs for this life span.
        foreach(var icon in iconsByLifeSpan[lifeSpan].iconList)
            icon.flaggedForRemoval = true;
    }

    /// <summary>
    /// Sweep phase; LifeSpan.MAX sweeps every life span.
    /// </summary>
    public void ClearDirtyIcons( LifeSpan lifeSpan, bool immediate = false )
    {
        for(int i = 0; i < (int)LifeSpan.MAX; ++i)
        {
            if(lifeSpan == LifeSpan.MAX || lifeSpan == (LifeSpan)i)
            {
                var gridIcon = iconsByLifeSpan[(LifeSpan)i];
                // Walks backwards so RemoveAt does not shift the next unvisited icon into the
                // index just processed.
                for(int j = gridIcon.iconList.Count - 1; j >= 0; --j)
                {
                    var icon    = gridIcon.iconList[j];
                    if(icon.flaggedForRemoval)
                    {
                        // Clears the flag before Hide; with immediate set, Hide calls
                        // ReturnIconRenderer at once. Otherwise the renderer returns itself when
                        // its fade-out ends, after it has already left both lists.
                        icon.flaggedForRemoval = false;
                        icon.Hide(immediate: immediate);
                        gridIcon.iconList.RemoveAt(j);

                        // Looks the icon up by its stored Coord; the slot exists as long as
                        // iconDict has not been cleared since the icon was drawn.
                        gridIcon.iconDict[icon.Coord].Remove(icon);
                    }
                }
            }
        }
    }

    // Pass LifeSpan.MAX to clear all icons regardless of life span
    public void ClearAllIcons( LifeSpan lifeSpan = LifeSpan.MAX, bool immediate = false )
    {
        if(lifeSpan == LifeSpan.MAX)
        {
            for(int i = 0; i < (int)LifeSpan.MAX; ++i)
                SetIconsDirty((LifeSpan)i);
        }
        else
            SetIconsDirty(lifeSpan);

        // Passing MAX on makes the sweep cover every life span, matching the marks set above.
        ClearDirtyIcons(lifeSpan, immediate);
    }

    /// <summary>
    /// Icon.MAX matches every icon, and coords without a slot are skipped. The sweep covers the
    /// whole life span, so icons flagged earlier by SetIconsDirty are also removed even if they lie
    /// outside range. The sweep runs without immediate, so icons fade out.
    /// </summary>
    public void ClearIconsInRange( IEnumerable<Vector3Int> range, LifeSpan lifeSpan, Icon icon = Icon.MAX )
    {
        var gridIcon = iconsByLifeSpan[lifeSpan];

        List<IconRenderer> iconsOnNode = null;
        foreach(var coord in range)
        {
            if(gridIcon.iconDict.TryGetValue(coord, out iconsOnNode))
            {
                foreach(var iconRenderer in iconsOnNode)
                    if(icon == Icon.MAX || iconRenderer.Icon == icon)
                        iconRenderer.flaggedForRemoval = true;
            }
        }

        ClearDirtyIcons(lifeSpan);
    }
    #endregion


    /****************
     * Icon Rendering
    ****************/
    #region Icon Rendering
    public void PauseAllIcons( bool pause, LifeSpan lifeSpan = LifeSpan.MAX, float fadeTime = 0.15f, bool immediate = false )
    {
        // Icons stay in their lists and are never returned to the pool. Pausing fades them to zero
        // alpha and stops their animation; resuming sets alpha 1 and restarts their stored
        // animation. MAX affects every life span.
        if(lifeSpan == LifeSpan.MAX)
        {
            for(int i = 0; i < (int)LifeSpan.MAX; ++i)
            {
                GridIcons gridIcon;
                if(iconsByLifeSpan.TryGetValue((LifeSpan)i, out gridIcon))
                {
                    foreach(var icon in gridIcon.iconList)
                        icon.HideAndKeepInstance(pause, fadeTime, immediate);
                }
            }
        }
        else
        {
            GridIcons gridIcon;
            if(iconsByLifeSpan.TryGetValue(lifeSpan, out gridIcon))
            {
                foreach(var icon in gridIcon.iconList)
                    icon.HideAndKeepInstance(pause, fadeTime, immediate);
            }
        }
    }
    #endregion


    /******
     * Data
    ******/
    #region Data
    public enum LifeSpan
    {
        SelectionPhase,
        UntilSpawn,
        Infinite,
        EndOfTurn,
        PreAction,
        PreSelectionPhase,

        /// <summary>
        /// MAX is both the loop bound used when building and sweeping groups and the "all life
        /// spans" argument; keep it last.
        /// </summary>
        MAX
    }
    #endregion Data


    /***********
     * Icon Data
    ***********/
    #region IconRenderer
    public enum IconAnim
    {
        None,
        Bounce,
        FadePulse,
        FadeInOut,

        MAX
    }

    public enum Billboard
    {
        None,
        Vertical,
        ToCamera,
    }

    /// <summary>
    /// Use of the arguments depends on the animation. Bounce uses floatArg0 as the length of one
    /// bounce and moves from v3Arg0 to v3Arg0 + v3Arg1. FadePulse and FadeInOut use floatArg0 as
    /// the cycle time and floatArg1/floatArg2 as start and end alpha. Without isLooping, duration
    /// bounds the outer loop.
    /// </summary>
    public struct IconAnimData
    {
        public IconAnim iconAnim;
        public bool     isLooping;
        public float    duration;
        public Billboard billboard;

        // Used for arbitrary argument passing
        public float    floatArg0, floatArg1, floatArg2;
        public Vector3  v3Arg0, v3Arg1;
        public Vector3Int v3iArg0;
    }

    /// <summary>
    /// Wraps one pooled SpriteRenderer. showRoutine runs fades and animationRoutine runs the chosen
    /// IconAnim; the two run independently and both write render.color.
    /// </summary>
    public class IconRenderer
    {
        #region Public
        public Transform     Transform => render.transform;
        public Vector3Int    Coord { get; private set; }
        public LifeSpan      LifeSpan { get; private set; }
        public Icon          Icon { get; private set; }
        public bool          IsActive => render.gameObject.activeSelf;
        public bool          IsVisible { get; private set; }
        public bool          IsAnimating => animationRoutine.IsRunning;
        public Color         targetColor { get; private set; } // The color this icon will end up at when show routine is done
        public Action<IconRenderer> returnMethod { get; private set; }
        public Vector3       UpDir { get; private set; }
        public IconAnimData  iconAnimData;

        // Mark + Sweep -- UIGridIcons
        public bool flaggedForRemoval;
        #endregion


        #region Private
        private SpriteRenderer render;
        private Routine showRoutine = new Routine();
        private Routine animationRoutine = new Routine();
        #endregion


        #region Init
        /// <summary>
        /// returnMethod is called once a hide completes, to hand the instance back to its owner's
        /// pool.
        /// </summary>
        public IconRenderer( SpriteRenderer renderer, Action<IconRenderer> returnMethod )
        {
            render = renderer;
            this.returnMethod = returnMethod;
        }
        #endregion

        #region Init Context
        /// <summary>
        /// The world position is the coord plus IconYOffset on Y, whatever the current parent.
        /// </summary>
        public void SetCoord( Vector3Int coord )
        {
            Coord = coord;
            render.transform.position = (Vector3) coord + new Vector3(0 , CommonBase<CommonGraphics>.Inst.IconYOffset, 0);
        }

        /// <summary>
        /// NULL_V3I is the "no direction" sentinel. With a real direction, LookAt points the
        /// sprite's forward to world up and rolls it so its up follows upDir. Otherwise the sprite
        /// lies flat and UpDir becomes Dir.Up, the value DrawIcon compares against.
        /// </summary>
        public void SetUpDir( Vector3 upDir )
        {
            if(upDir != Util.NULL_V3I)
            {
                render.transform.LookAt(render.transform.position + Vector3.up, upDir);
                UpDir = upDir;
            }
            else
            {
                render.transform.rotation = Quaternion.Euler(90,0,0);
                UpDir = Util.ToVector3Int(Dir.Up);
            }
        }
        #endregion

        #region Draw
        public void Show( Vector3Int coord, Sprite sprite, Icon icon, float fadeTime, int renderOrder = 0, bool immediate = false,
                          Vector3? upDir = null, Color color = default(Color), LifeSpan lifeSpan = LifeSpan.SelectionPhase,
                          IconAnimData animData = default(IconAnimData), IconEffect iconEffect = IconEffect.None )
        {
            // Stops any pending fade first, so an earlier hide cannot finish later and return this
            // renderer to the pool while it is in use.
            showRoutine.Stop();

            IsVisible = true;
            this.Icon = icon;
            this.LifeSpan = lifeSpan;
            render.sprite = sprite;
            SetCoord(coord);
            render.transform.localScale = Vector3.one;
            SetUpDir(upDir != null ? upDir.Value : Util.NULL_V3I);
            render.sortingOrder = renderOrder;
		    render.gameObject.SetActive(true);

		    // Update the material with the corresponding effect
		    matEffect = iconEffect;
  		    render.sharedMaterial = CommonBase<CommonGraphics>.Inst.GetIconMaterial(iconEffect);

            // default(Color) is transparent black (all zeros), so that exact colour is treated as
            // "none" and becomes white.
            targetColor = color == default(Color) ? Color.white : color;
            if(immediate)
                  render.color = targetColor;
            else
            {
                // The fade-in always starts from alpha 0 and lasts 0.15 seconds.
                render.color = targetColor.RepA(0);
                showRoutine.Start(ShowRoutine(true, 0.15f));
            }

            iconAnimData = animData;

            // Any previous animation is stopped; None and MAX start nothing.
            animationRoutine.Stop();
            switch(animData.iconAnim)
            {
                case IconAnim.Bounce:
                         animationRoutine.Start(BounceRoutine(animData));
                         break;
                case IconAnim.FadePulse:
                         animationRoutine.Start(FadePulseRoutine(animData));
                         break;
                case IconAnim.FadeInOut:
                         animationRoutine.Start(FadeInOutRoutine(animData));
                         break;
            }
        }

        public void Hide( float fadeTime = 0.15f, bool immediate = false )
        {
            showRoutine.Stop();
            IsVisible = false;

            if(animationRoutine.IsRunning)
                animationRoutine.Stop();

            // Reparents to the manager, undoing DrawOverheadIcon's actor parent, so the pooled
            // renderer does not follow or die with that actor.
            Transform.SetParent(UIM.Inst.UIGridIcons.transform);

            if(immediate)
            {
                render.gameObject.SetActive(false);
                returnMethod(this);
            }
	        else
                showRoutine.Start(ShowRoutine(false, fadeTime));
        }

        /// <summary>
        /// Keeps the object active and out of the pool. Both branches fade through
        /// ShowRoutine(true, ...), which ends by activating the object and never calls
        /// returnMethod; when hiding, it fades to targetColor's alpha of 0. Resuming resets the
        /// target alpha to 1, whatever alpha the icon was shown with.
        /// </summary>
        public void HideAndKeepInstance( bool hide, float fadeTime = 0.15f, bool immediate = false )
        {
            showRoutine.Stop();
            if(!hide)
            {
                IsVisible = true;

                targetColor = targetColor.RepA(1f);

                switch(iconAnimData.iconAnim)
                {
                    case IconAnim.Bounce:
                             animationRoutine.Start(BounceRoutine(iconAnimData));
                             break;
                    case IconAnim.FadePulse:
                             animationRoutine.Start(FadePulseRoutine(iconAnimData));
                             break;
                    case IconAnim.FadeInOut:
                             animationRoutine.Start(FadeInOutRoutine(iconAnimData));
                             break;
                }
            }
            else
            {
                IsVisible = false;
                targetColor = targetColor.RepA(0f);

                if(animationRoutine.IsRunning)
                    animationRoutine.Stop();
            }

            if(immediate)
            {
                render.gameObject.SetActive(true);
                render.color = targetColor;
            }
	        else
                showRoutine.Start(ShowRoutine(true, fadeTime));
        }
        #endregion


        #region Icon Effects
        /// <summary>
        /// Only alpha changes, from the current value to targetColor's alpha, or to 0 when hiding,
        /// on an eased curve. At 60 fps a 0.15 second fade takes about 9 frames. Afterwards it sets
        /// the active state to show and, when hiding, returns the renderer to the pool.
        /// </summary>
        private IEnumerator ShowRoutine( bool show, float fadeTime )
        {
            float startAlpha = render.color.a;
            float endAlpha = show ? targetColor.a : 0;

            float t = 0, animTime = fadeTime;
            while(t < animTime)
            {
                t += Time.deltaTime;
                render.color = render.color.RepA(Mathf.Lerp(startAlpha, endAlpha, (t/animTime).EaseInOutCurve()));
                yield return null;
            }

            render.gameObject.SetActive(show);
            if(!show)
                returnMethod(this);
        }

        /***********
         * Animation
        ***********/
        private IEnumerator BounceRoutine( IconAnimData animData )
        {
            // Each outer pass runs one bounce of floatArg0 seconds, moving along the bounce curve
            // between world positions from animData. This overrides the position set by SetCoord.
            float animTime = 0;

            float bounceTime = 0;
            AnimationCurve animCurve = CommonBase<CommonGraphics>.Inst.iconBounceCurve;

            Vector3 startPos;
            Vector3 endPos;

            Billboard billboard = animData.billboard;
            Transform camTransform = CamM.Inst.GetCamTransform();

            var startColor = render.color.RepA(0);
            var endColor = render.color.RepA(1f);

            while(animData.isLooping || animTime <= animData.duration)
            {
                animTime += Time.deltaTime;

                while(bounceTime <= animData.floatArg0)
                {
                    startPos = animData.v3Arg0;
                    endPos = startPos + animData.v3Arg1;

                    bounceTime += Time.deltaTime;
                    float percVal = Mathf.Clamp01(bounceTime / animData.floatArg0);

                    // Pos
                    Transform.position = Vector3.Lerp(startPos, endPos, animCurve.Evaluate(percVal));

                    // Color
                    render.color = Color.Lerp(startColor, endColor, percVal * animData.floatArg0 * 6);

                    // Billboard
                    if(billboard != Billboard.None)
                        render.transform.LookAway(camTransform, (billboard == Billboard.Vertical ? Vector3.up : camTransform.up));

                    yield return null;
                }

                // Swap colors
                startColor = endColor;
                bounceTime = 0;

                yield return null;
            }
        }

        /// <summary>
        /// Pulses alpha from floatArg1 to floatArg2 along the bounce curve every floatArg0 seconds,
        /// keeping the RGB that render.color had at start.
        /// </summary>
        private IEnumerator FadePulseRoutine( IconAnimData animData )
        {
            float animTime = 0;

            float fadeTime = 0;
            float startAlpha = animData.floatArg1;
            float endAlpha = animData.floatArg2;

            float animInT = 0;
            float animInTime = 0.15f;
            
            AnimationCurve animCurve = CommonBase<CommonGraphics>.Inst.iconBounceCurve;
            Color spriteColor = render.color;

            Billboard billboard = animData.billboard;
            Transform camTransform = CamM.Inst.GetCamTransform();

            yield return null;

            while(animData.isLooping || animTime <= animData.duration)
            {
                animTime += Time.deltaTime;

                while(fadeTime <= animData.floatArg0)
                {
                    fadeTime += Time.deltaTime;
                    float t = Mathf.Clamp01(fadeTime / animData.floatArg0);
                    animInT = Mathf.Clamp(animInT + Time.deltaTime, 0, animInTime);

                    spriteColor.a = Mathf.Lerp(startAlpha, endAlpha, animCurve.Evaluate(t));
                    // The ramp reaches 1 after 0.15 seconds, so the first pulse fades in; at 0.075
                    // seconds the pulse alpha is halved.
                    spriteColor.a *= (animInT / animInTime);

                    render.color = spriteColor;

                    // Billboard
                    if(billboard != Billboard.None)
                        render.transform.LookAway(camTransform, (billboard == Billboard.Vertical ? Vector3.up : camTransform.up));

                    yield return null;
                }

                fadeTime = 0;

                yield return null;
            }
        }

        private IEnumerator FadeInOutRoutine( IconAnimData animData )
        {
            float animTime = 0;

            float fadeTime = animData.floatArg0;
            float startAlpha = animData.floatArg1;
            float endAlpha = animData.floatArg2;
            
            AnimationCurve animCurve = CommonBase<CommonGraphics>.Inst.iconBounceCurve;
            Color spriteColor = render.color;

            Billboard billboard = animData.billboard;
            Transform camTransform = CamM.Inst.GetCamTransform();

            yield return null;

            while(animData.isLooping || animTime <= animData.duration)
            {
                animTime += Time.deltaTime;

                // PingPong(animTime / fadeTime, 1) goes 0 to 1 and back over 2 * fadeTime. With
                // floatArg0 0.5, alpha is halfway at 0.25 s, at endAlpha at 0.5 s and back at
                // startAlpha at 1 s.
                spriteColor.a = Mathf.Lerp(startAlpha, endAlpha, Mathf.PingPong(animTime / fadeTime, 1.0f));

                render.color = spriteColor;

                // Vertical uses world up as the up hint and ToCamera uses the camera's up.
                if(billboard != Billboard.None)
                    render.transform.LookAway(camTransform, (billboard == Billboard.Vertical ? Vector3.up : camTransform.up));

                yield return null;
            }
        }
        #endregion Icon Effects


        #region Material/Shader Icon Data
        /// <summary>
        /// Records the effect chosen in Show; the material itself is a shared material from
        /// GetIconMaterial.
        /// </summary>
        public IconEffect matEffect;
        #endregion Material/Shader Icon Data
    }
    #endregion IconRenderer


    // Internal class for storing icons
    public class GridIcons
    {
        /// <summary>
        /// Holds every icon currently drawn in this life span. DrawIcon adds to it and to iconDict,
        /// and ClearDirtyIcons removes from both.
        /// </summary>
        public List<IconRenderer> iconList = new List<IconRenderer>(512);

        // Grid Icons can have multiple icons per coord, they are guaranteed to have a slot in the iconDict for each X,Z-Coord in use
        // This allows us to do faster lookups when checking for duplicates or needing to clear all icons from a node
        public Dictionary<Vector3Int, List<IconRenderer>> iconDict = new Dictionary<Vector3Int, List<IconRenderer>>(512, Util.V3ICOMPARER);
    }
}
