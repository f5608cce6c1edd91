// Stand-in for UnityRandom (Unity Asset Store random library): uniform Range on a seeded generator.
public class UnityRandom
{
	private readonly System.Random _rand;

	public UnityRandom() : this(System.Environment.TickCount)
	{
	}

	public UnityRandom(int seed)
	{
		_rand = new System.Random(seed);
	}

	public float Range(float minValue, float maxValue) => minValue + (float)_rand.NextDouble() * (maxValue - minValue);
}
