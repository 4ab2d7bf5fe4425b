/// <summary>
/// Empty base type that lets ZStream.InternalState hold an InflateState, which InflateEngine2 casts
/// back.
/// </summary>
internal abstract class StreamStateBase
{
	protected StreamStateBase()
	{
	}
}
