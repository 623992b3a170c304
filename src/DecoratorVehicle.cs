using UnityEngine;

/// <summary>
/// Background vehicle that drives sideways until it reaches its target or falls below the level.
/// </summary>
public class DecoratorVehicle : PoolableObject
{
    //-------------------------------------------------------------------------------
    // members

    // the rigidbody to control physics
    private Rigidbody2D RB;

    // the local spriterenderer
    // used to update sprite without instantiating new instance of sprites
    private SpriteRenderer SR;

    private float Speed = -300f;
    private float DefaultScale;

	private Transform TargetT;
	
	//-------------------------------------------------------------------------------
    // unity callbacks
	
	private void Awake()
    {
        RB = GetComponent<Rigidbody2D>();
        SR = GetComponent<SpriteRenderer>();
        DefaultScale = transform.localScale.x;
    }

    
	// public callbacks
	// deploy at given position
	public void Deploy (Vector3 pos, bool isLeft, string spriteName, Transform tarT) {
		// Speed is in units per second scaled by the frame time; the left direction is negative x.
		Speed = Random.Range(200f, 220f) * (isLeft ? -1f : 1f);
		
		MyTransform.position = pos;
		MyTransform.rotation = Quaternion.identity;
		SR.sprite = SpriteStorage.Instance.GetSprite(spriteName);
		RB.velocity = Vector2.zero;

		var orientation = isLeft ? 1f : -1f;
		// The x scale is flipped so the sprite faces its direction of travel.
		transform.localScale = new Vector3(DefaultScale * orientation, DefaultScale, 1f);

        TargetT = tarT;
    }
	
    // performs its operations
	public bool _FixedUpdate()
    {
        // The frame time is multiplied into the velocity, so the actual speed depends on frame
        // rate; vertical velocity is kept for gravity.
        RB.velocity = new Vector2(Speed * Time.deltaTime, RB.velocity.y);

		// Recycles within 1 unit of the target or below y -20; returns false so the caller drops
		// it.
		if ((MyTransform.position - TargetT.position).sqrMagnitude < 1f
            || MyTransform.position.y < -20f) {
			ReturnToPool();
            return false;
		}

        return true;
	}
}
