using global::System;
using global::System.Collections.Generic;
using global::System.Linq;
using global::System.Text;
using global::System.Threading.Tasks;

namespace Analysis {
	/// <summary>
	/// Unset is the zero value, so default(Mode) yields it.
	/// </summary>
	public enum Mode {
		Unset, Primary, Secondary
	}
}
