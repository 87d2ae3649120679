/*
 * Carries a HueErrorType with the message; the constructor that takes only a message sets
 * HueErrorType.Error.
 */
using System;

namespace Calvavio.ErcControl.PhilipsHue {
	public class HueQueryException : Exception {
		public HueErrorType Error { get; private set; }
		public HueQueryException(HueErrorType error, string message) : base(message) {
			Error = error;
		}
		public HueQueryException(string message) : base(message) {
			Error = HueErrorType.Error;
		}
	}
}
