using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// A pooled, sprite-animated collectible that a CoinController places, animates and removes;
/// per-instance setup runs once on first enable and survives later pool reuse.
/// </summary>
public class Coin : PoolableObject {
	
    //-------------------------------------------------------------------------------------
    // data

    // the number of frames in the sprite animation
    public int NumFrames {
        get {
            return FrameCount;
        }
    }

    public static int ValueMultiplier {
        get {
            return _ValueMultiplier;
        }
    }

    private bool IsCoinInitialized;
	private SpriteRenderer[] SRArray;
	private float FrameDur;
	private float AnimTimer;

	private int FrameId;

	private int FrameCount;

    // the controller object which is the parent 
    private CoinController Controller;

    // allows us to suspend the animation
    private bool IsAnimating;

    // when the magnet power is on, coins should move towards the hero
    // this flag is enabled when this is happening
    private bool IsAttractingToHero;
    /// <summary>
    /// Magnet state, range, hero and multiplier are shared by every coin, so InitStaticData must
    /// run before any coin updates or HeroT is dereferenced unset.
    /// </summary>
    private static bool IsMagnetPowerOn;
    private static float MagnetXRange;
    private static Transform HeroT;
    /// <summary>
    /// Frame count cached from the first coin to initialize; -1 means no coin has initialized yet,
    /// and CoinController reads it when staggering start frames.
    /// </summary>
    public static int NumCoinFrames = -1;

    //value multiplier power
    private static int _ValueMultiplier = 1;

    // when the magnet power is active it applies to coins within this range
    // linear distance along x-axis
	
	//-------------------------------------------------------------------------------------
	// unity functions
	
	public override void OnEnable() {
        base.OnEnable();

        // Pooled coins are re-enabled many times; the child renderer scan runs only on the first
        // enable.
        if (!IsCoinInitialized)
            Init();

        // A coin that left mid-attraction had its coroutine stopped in OnDisable, so the flag is
        // cleared here or the magnet would never pick it up again.
        IsAttractingToHero = false;
	}
	
	public override void OnDisable() {
		// Stops a running attraction so a pooled coin is not moved after it has been returned.
		StopAllCoroutines();
		base.OnDisable();
	}
	
    //-------------------------------------------------------------------------------------
    // initializers

    // sets global initial conditions
    public static void InitStaticData(Transform heroT) {
        IsMagnetPowerOn = false;
        MagnetXRange = 20f;
        _ValueMultiplier = 1;
        HeroT = heroT;
    }

    // sets initial condition for this coin instance
    private void Init() {

        // init only if needed
        if (!IsCoinInitialized) {

            // sprites
            // there may be multiple sprites placed under this object
            SRArray = new SpriteRenderer[transform.childCount];
            // Only children named coin_sheet_0, coin_sheet_1, ... in that order fill the slot
            // matching their index; any other child leaves a null slot that the animation would
            // dereference.
            for (int i = 0; i < transform.childCount; i++) {
                Transform childT = transform.GetChild(i);
                if (childT.name == ("coin_sheet_" + i)) {
                    SRArray[i] = childT.GetComponent<SpriteRenderer>();
                    
                    // disable by default ; all are rendered 
                    // only one is rendered during animation
                    SRArray[i].enabled = false;
                }
            }

            FrameCount = SRArray.Length;

            IsAnimating = false;

            // enable init flag
            IsCoinInitialized = true;

            IsAttractingToHero = false;
        }

        // cache variables

        // number of animation frames
        if (NumCoinFrames < 0) {
            NumCoinFrames = FrameCount;
        }
    }
	
	// Update is called once per frame
	public void _Update () {
		// animate coins
		if (IsAnimating) {
            AnimTimer -= Time.deltaTime;
			// One frame per 0.07 s; FrameId wraps to 0 after the last frame, so 8 frames loop
			// every 0.56 s.
			if (AnimTimer <= 0) {
				
                // stop rendering current frame
				SRArray[FrameId].enabled = false;
				
				FrameId++;
				if (FrameId == FrameCount) {
					FrameId = 0;
				}
				
                // start rendering the next frame
				SRArray[FrameId].enabled = true;
				
                // reset frame timer
				AnimTimer = FrameDur;
			}
		}
		
        // magnet power
        if (IsMagnetPowerOn && !IsAttractingToHero) {
            // Only the x distance is checked, so a coin within 20 units horizontally is pulled in
            // whatever its height.
            if ((Mathf.Abs(MyTransform.position.x - HeroT.position.x) < MagnetXRange)) {
                StartCoroutine(GetAttractedToHero());
            }
        }
    }

    //-------------------------------------------------------------------------------------
    // animating coin towards hero

    // translates the coint towards the hero ;
    // to be used only when magnet power is on
    private IEnumerator GetAttractedToHero() {

        // Set first so _Update does not start a second coroutine on the next frame.
        IsAttractingToHero = true;

        float t = 0;
        float dur = 2f;
        Vector3 coinTargetOffsetV = new Vector3(1f, 0f, 0f);
        while (t < dur) {
            // Lerps from the current position each frame with a growing factor, so the coin closes
            // in faster over the 2 s and ends 1 unit right of the hero, which is tracked as it
            // moves.
            MyTransform.position = Vector3.Lerp(MyTransform.position, HeroT.position + coinTargetOffsetV, (t / dur));

            t += Time.deltaTime;
            yield return null;
        }

        IsAttractingToHero = false;

        // Reaching the hero counts as collection without the explosion effect.
        Remove(false);
    }

    //-------------------------------------------------------------------------------------
    // other functions

    public void Deploy(CoinController controller) {
		Controller = controller;
	}

	// starts sprite animation at the given frame
	public void StartAnimation(int startFrameId) {

		// The starting frame must be below the renderer count; any renderer left from an earlier
		// run is switched off first so only one frame shows.
		FrameDur = 0.07f;
		AnimTimer = FrameDur;
        FrameId = startFrameId;

		// stop rendering the unused frames, if any
		foreach (SpriteRenderer sr in SRArray) {
			sr.enabled = false;
		}

        // enable rendering of current frame
		SRArray[startFrameId].enabled = true;

        // enable animation
        IsAnimating = true;
	}

	// remove 
	public void Remove(bool playExplosionFX = true) {

        //----------------
        // explosion effect
        if (playExplosionFX) {
            // The explosion is taken from the pool and only positioned; it is not parented to the
            // coin.
            Transform explosionT = PoolManager.Instance.FindInActiveObjectOfType(ObjectPool.PoolType.Coin_Explosion).transform;
            explosionT.position = MyTransform.position;
        }

        // notify the parent coincontroller
        Controller.NotifyCoinRemoval(this);

        ReturnToPool();
	}

    // the power that can be used will change the attraction
    public static void SetMagnetPower(bool isOn) {
        IsMagnetPowerOn = isOn;
    }

    // the power that can be used will change the multiplier
    public static void SetValueMultiplier(int multiplier) {
        _ValueMultiplier = multiplier;
    }
}
