using UnityEngine;
using System;
using C = Syvebex.Common;

/// <summary>
/// Manage a value animation between two points, with classic linear or exposed curve-interpolation.
/// Values from the animation are exposed through the valueCurrent parameter, alternatively objects can be
/// forwarded to the Play function for automated value setting.
/// </summary>
/// <typeparam name="T"> The type of the value to animate, this can be a float, Vector2, Vector3, Vector4, Quaternion </typeparam>
public class AnimValue<T>
{
	/// <summary>
	/// valueEnd doubles as the finished flag: animation counts as running while valueCurrent is
	/// unequal to it.
	/// </summary>
	public T valueStart, valueEnd;
	public T valueCurrent;

	//	Event -> Animation updated
	private Action<T> onCurrentValueChanged;
	/// <summary>
	/// Kept across Play calls unless a new callback is passed, so an older handler can fire for a
	/// later animation.
	/// </summary>
	private Action onAnimFinished;

	//	Timers
	private float animCounter, animTime;
	/// <summary>
	/// Seconds to hold at valueStart before the curve starts moving.
	/// </summary>
	private float delayCounter, delayTime;

	//	Easing
	private Curve curve;

	public WaitWhile WaitWhileAnimating
	{
		get; private set;
	}

	public AnimValue(Action<T> onCurrentValueChanged = null)
	{
		this.onCurrentValueChanged = onCurrentValueChanged;
		// Reuses one WaitWhile instance, and its condition reads the live fields, so it tracks
		// whichever Play call came last.
		this.WaitWhileAnimating = new WaitWhile(() => { return !valueEnd.Equals(valueCurrent); });
	}

	public void SetOnCurrentValueChanged(Action<T> onCurrentValueChanged)
	{
		this.onCurrentValueChanged = onCurrentValueChanged;
		// Rebuilt with the same condition, so waiters already holding the old instance are still
		// valid.
		this.WaitWhileAnimating = new WaitWhile(() => { return !valueEnd.Equals(valueCurrent); });
	}

	public bool IsAnimating
	{
		// Uses Equals, so a float tween that never lands exactly on valueEnd reads as animating.
		get { return !this.valueEnd.Equals(this.valueCurrent); }
	}

	/// <summary>
	/// Start playing an animation from a start value and end value.
	/// </summary>
	/// <param name="startValue"> Starting value of the animation. </param>
	/// <param name="endValue"> Ending value of the animation. </param>
	/// <param name="duration"> Time of the animation in seconds. </param>
	/// <param name="curve"> Curve used to smooth / deviate the animation interpolation. </param>
	/// <param name="onUpdate"> Called when a new value from the animation is available. </param>
	/// <param name="onFinish"> Called when the animation has finished playing. </param>
	/// <param name="delay"> The animation delay in seconds. </param>
	/// <returns> The WaitWhile instance which handles the animation, allowing you to await the animation.</returns>
	public WaitWhile Play(T startValue, T endValue, float duration = 0.0f, Curve curve = Curve.EaseInOut, Action<T> onUpdate = null, Action onFinish = null, float delay = 0.0f)
	{
		this.valueStart = startValue;
		this.valueEnd = endValue;

		this.curve = curve;

		//	Overwrite event if argument contains one
		if (onUpdate != null)
			this.onCurrentValueChanged = onUpdate;
		// A null argument keeps the earlier callback instead of clearing it.
		if (onFinish != null)
			this.onAnimFinished = onFinish;

		//	Act as a simple variable override when time argument is exactly zero
		if (duration == 0f)
		{
			// Exactly zero jumps to the end and fires both callbacks straight away; Update then
			// sees current equal to end and does nothing.
			this.valueCurrent = endValue;
			onCurrentValueChanged?.Invoke(this.valueCurrent);
			onAnimFinished?.Invoke();
		}
		else
		{
			// With a non-zero duration the first value is only published on the next Update.
			this.valueCurrent = startValue;
		}

		this.delayCounter = 0f;
		this.delayTime = delay;

		this.animCounter = 0f;
		this.animTime = duration;

		return this.WaitWhileAnimating;
	}

	/// <summary>
	/// Start playing an animation from current value to an end value.
	/// </summary>
	/// <param name="endValue"> Ending value of the animation. </param>
	/// <param name="duration"> Time of the animation in seconds. </param>
	/// <param name="curve"> Curve used to smooth / deviate the animation interpolation. </param>
	/// <param name="onUpdate"> Called when a new value from the animation is available. </param>
	/// <param name="onFinish"> Called when the animation has finished playing. </param>
	/// <param name="delay"> The animation delay in seconds. </param>
	/// <returns> </returns>
	public WaitWhile Play(T endValue, float duration = 0.0f, Curve curve = Curve.EaseInOut, Action<T> onUpdate = null, Action onFinish = null, float delay = 0.0f)
	{
		// Starts from wherever the value sits now, which allows a retarget mid-flight without a
		// jump.
		return this.Play(valueCurrent, endValue, duration, curve, onUpdate, onFinish, delay);
	}

	// Two-argument form (end value, duration): with T = float it would otherwise match both overloads above.
	public WaitWhile Play(T endValue, float duration) => this.Play(endValue, duration, Curve.EaseInOut);

	/// <summary>
	/// Stops the animation of the value.
	/// </summary>
	/// <param name="completeAnimation"> Sets current value to end value if true, or effectively ending the animation in the current state by no further state changes if false. </param>
	public void Stop(bool completeAnimation = false)
	{
		// Setting either value to equal the other is what stops it, because Update and IsAnimating
		// compare current with end.
		if (completeAnimation) this.valueCurrent = this.valueEnd;
		else this.valueEnd = this.valueCurrent;
	}

	private float _UpdateInternals(float step)
	{
		// t comes from the counter as it was before this step is added, so each frame lags one
		// step; at 0.5 s out of 2 s, t is 0.25.
		float t = Mathf.Clamp01(animCounter / animTime);

		// While the delay runs, t stays at its last value, so the output holds at the start value.
		if (this.delayCounter < this.delayTime) this.delayCounter += step;
		else
		{
			this.animCounter += step;
			switch (curve)
			{
				case Curve.EaseInOut: t = C.MathfX.EaseInOutCurve(t); break;
				// EaseIn and EaseOut call the same curve as EaseInOut.
				case Curve.EaseIn: t = C.MathfX.EaseInOutCurve(t); break;
				case Curve.EaseOut: t = C.MathfX.EaseInOutCurve(t); break;
				case Curve.Bounce: t = C.MathfX.BounceCurve(t); break;
				// Linear and any unlisted value pass t through unchanged.
				default: break;
			}
		}

		return t;
	}

	public static Color Update(AnimValue<Color> @this)
	{
		return Update(@this, Time.deltaTime);
	}

	public static Color Update(AnimValue<Color> @this, float step)
	{
		// An early return when finished, so the finish callback fires once and not on every later
		// frame.
		if (@this.valueCurrent == @this.valueEnd) return @this.valueCurrent = @this.valueEnd;
		@this.valueCurrent = Color.Lerp(@this.valueStart, @this.valueEnd, @this._UpdateInternals(step));
		if (@this.valueCurrent == @this.valueEnd) @this.valueCurrent = @this.valueEnd;
		@this.onCurrentValueChanged?.Invoke(@this.valueCurrent);
		// The end is reached only when the curve returns exactly 1 at t = 1, and for this exact
		// equality check it must.
		if (@this.valueCurrent == @this.valueEnd) @this.onAnimFinished?.Invoke();
		return @this.valueCurrent;
	}

	public static float Update(AnimValue<float> @this)
	{
		return Update(@this, Time.deltaTime);
	}

	public static float Update(AnimValue<float> @this, float step)
	{
		if (@this.valueCurrent == @this.valueEnd) return @this.valueCurrent;
		float t = @this._UpdateInternals(step);
		@this.valueCurrent = @this.valueStart * (1f - t) + @this.valueEnd * t;
		@this.onCurrentValueChanged?.Invoke(@this.valueCurrent);
		if (@this.valueCurrent == @this.valueEnd) @this.onAnimFinished?.Invoke();
		return @this.valueCurrent;
	}

	public static Vector2 Update(AnimValue<Vector2> @this)
	{
		return Update(@this, Time.deltaTime);
	}

	public static Vector2 Update(AnimValue<Vector2> @this, float step)
	{
		if (@this.valueCurrent == @this.valueEnd) return @this.valueCurrent = @this.valueEnd;
		@this.valueCurrent = Vector2.Lerp(@this.valueStart, @this.valueEnd, @this._UpdateInternals(step));
		if (@this.valueCurrent == @this.valueEnd) @this.valueCurrent = @this.valueEnd;
		@this.onCurrentValueChanged?.Invoke(@this.valueCurrent);
		if (@this.valueCurrent == @this.valueEnd) @this.onAnimFinished?.Invoke();
		return @this.valueCurrent;
	}

	public static Vector3 Update(AnimValue<Vector3> @this)
	{
		return Update(@this, Time.deltaTime);
	}

	public static Vector3 Update(AnimValue<Vector3> @this, float step)
	{
		if (@this.valueCurrent == @this.valueEnd) return @this.valueCurrent = @this.valueEnd;
		@this.valueCurrent = Vector3.Lerp(@this.valueStart, @this.valueEnd, @this._UpdateInternals(step));
		if (@this.valueCurrent == @this.valueEnd) @this.valueCurrent = @this.valueEnd;
		@this.onCurrentValueChanged?.Invoke(@this.valueCurrent);
		if (@this.valueCurrent == @this.valueEnd) @this.onAnimFinished?.Invoke();
		return @this.valueCurrent;
	}

	public static Vector4 Update(AnimValue<Vector4> @this)
	{
		return Update(@this, Time.deltaTime);
	}

	public static Vector4 Update(AnimValue<Vector4> @this, float step)
	{
		if (@this.valueCurrent == @this.valueEnd) return @this.valueCurrent = @this.valueEnd;
		@this.valueCurrent = Vector4.Lerp(@this.valueStart, @this.valueEnd, @this._UpdateInternals(step));
		if (@this.valueCurrent == @this.valueEnd) @this.valueCurrent = @this.valueEnd;
		@this.onCurrentValueChanged?.Invoke(@this.valueCurrent);
		if (@this.valueCurrent == @this.valueEnd) @this.onAnimFinished?.Invoke();
		return @this.valueCurrent;
	}

	public static Quaternion Update(AnimValue<Quaternion> @this)
	{
		return Update(@this, Time.deltaTime);
	}

	public static Quaternion Update(AnimValue<Quaternion> @this, float step)
	{
		if (@this.valueCurrent == @this.valueEnd) return @this.valueCurrent = @this.valueEnd;
		@this.valueCurrent = Quaternion.Slerp(@this.valueStart, @this.valueEnd, @this._UpdateInternals(step));
		if (@this.valueCurrent == @this.valueEnd) @this.valueCurrent = @this.valueEnd;
		@this.onCurrentValueChanged?.Invoke(@this.valueCurrent);
		if (@this.valueCurrent == @this.valueEnd) @this.onAnimFinished?.Invoke();
		return @this.valueCurrent;
	}

	public static ComplexAngle Update(AnimValue<ComplexAngle> @this)
	{
		return Update(@this, Time.deltaTime);
	}

	public static ComplexAngle Update(AnimValue<ComplexAngle> @this, float step)
	{
		// ComplexAngle is compared with Equals instead of ==.
		if (@this.valueCurrent.Equals(@this.valueEnd)) return @this.valueCurrent;
		@this.valueCurrent = ComplexAngle.Slerp(@this.valueStart, @this.valueEnd, @this._UpdateInternals(step));
		@this.onCurrentValueChanged?.Invoke(@this.valueCurrent);
		if (@this.valueCurrent.Equals(@this.valueEnd)) @this.onAnimFinished?.Invoke();
		return @this.valueCurrent;
	}

	public enum Curve
	{
		EaseInOut,
		EaseIn,
		EaseOut,
		Bounce,
		Linear
	}
}
