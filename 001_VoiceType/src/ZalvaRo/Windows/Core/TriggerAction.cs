/*
 * The action a trigger requests; None is the default zero value.
 */
namespace ZalvaRo.Windows.Core;

public enum TriggerAction
{
    None,
    Start,
    Stop,
}
