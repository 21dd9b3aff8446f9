namespace Northwoods.Go
{
	/// <summary>
	/// Computes an eased value at a time of an animation.
	/// </summary>
	/// <param name="currentTime">the time since the start of the animation, in milliseconds</param>
	/// <param name="start">the value at the start</param>
	/// <param name="change">the change of the value from the start to the end</param>
	/// <param name="duration">the duration of the animation, in milliseconds</param>
	/// <returns>the value at the current time</returns>
	public delegate double EasingFunction(double currentTime, double start, double change, double duration);

	/// <summary>
	/// Sets an animated property of an object to its value at a time of an animation.
	/// </summary>
	/// <param name="obj">the animated object, a <see cref="GraphObject"/> or a <see cref="Diagram"/></param>
	/// <param name="start">the value at the start</param>
	/// <param name="end">the value at the end</param>
	/// <param name="easing">the easing function to compute intermediate values with</param>
	/// <param name="currentTime">the time since the start of the animation, in milliseconds</param>
	/// <param name="duration">the duration of the animation, in milliseconds</param>
	/// <param name="anim">the animation being run</param>
	public delegate void AnimationFunction(object obj, object start, object end, EasingFunction easing, double currentTime, int duration, Animation anim);

	/// <summary>
	/// Marks a diagram: a <see cref="Diagram"/> implements this interface.
	/// </summary>
	public interface IDiagram
	{
	}
}
