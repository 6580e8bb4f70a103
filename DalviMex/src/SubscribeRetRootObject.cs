/*
 * Holds a subscribe result as errorCode and message strings.
 */
using Newtonsoft.Json;

namespace DalviMex
{
    public class SubscribeRetRootObject
	{
        public string errorCode { get; set; }
		public string message { get; set; }
	}
}
