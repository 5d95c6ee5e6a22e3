namespace BrataVex;

/// <summary>
/// Distance runs from the eye to the body centre; the angles are in degrees.
/// </summary>
internal struct Type05SightSample
{
	public float Distance;

	public float GazeAngle;

	public float BodyAngle;

	public bool EyeLineClear;

	public bool CentreLineClear;

	public float Lit;

	public bool Crouching;

	public float HorizontalSpeed;
}
