/*
 * Defines a three-member enumeration for the Analysis namespace.
 */
namespace Analysis {
	public enum Mode {
		/// <summary>
		/// Unset is 0, so default(Mode) and unassigned fields hold it.
		/// </summary>
		Unset, Primary, Secondary
	}
}
