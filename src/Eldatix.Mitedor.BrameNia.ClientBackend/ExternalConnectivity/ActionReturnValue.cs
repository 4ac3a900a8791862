/*
 * Pairs an ActionResult with a typed value so an action can report both its outcome and its
 * payload; Ok builds the successful pair.
 */
namespace Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity
{
    public class ActionReturnValue<TReturn>
    {
        public ActionReturnValue()
        {
        }

        public ActionReturnValue(ActionResult result, TReturn value)
        {
            Result = result;
            Value = value;
        }

        public ActionResult Result { get; set; }

        public TReturn Value { get; set; }


        public static ActionReturnValue<TReturn> Ok(TReturn value) => new(ActionResult.Ok, value);
    }
}
