/*
 * Holds what is being verified and its arguments; each ProvedBy overload hands both, together with
 * the proof, to a prover of the matching type.
 */
namespace Renridor.ServiceDesk.Infrastructure.Testing
{
	/// <summary>
	/// Do not instantiate this class directly! Use <see cref="Mocker.Verify"/> method instead.
	/// </summary>
	public class Verifier
	{
		private readonly string _thingToVerify;
		private readonly object[] _args;

		internal Verifier(string thingToVerify, object[] args)
		{
			_thingToVerify = thingToVerify;
			_args = args;
		}

		/// <summary>
		/// Overload resolution picks by argument type: a bool comes here, an int or a type
		/// implicitly convertible to int goes to IntProover, and the rest go to ObjectProover.
		/// </summary>
		public BoolProover ProvedBy(bool proof)
		{
			return new BoolProover(proof, _thingToVerify, _args);
		}

		public ObjectProover ProvedBy(object proof)
		{
			return new ObjectProover(proof, _thingToVerify, _args);
		}

		public IntProover ProvedBy(int proof)
		{
			return new IntProover(proof, _thingToVerify, _args);
		}
	}
}
