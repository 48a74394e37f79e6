namespace KSAction
{
    /// <summary>
    /// One action run by the Action module (ActionFactory picks the implementation by the action's
    /// type description); Execute reports the outcome as a task instead of throwing.
    /// </summary>
    public interface IActionExecutor
    {
        MitaVel.KSActionTask Execute();
    }
}
