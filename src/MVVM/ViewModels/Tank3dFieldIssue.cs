/*
 * Immutable record pairing Field with Label, compared by both values.
 */
namespace ValraDor.MVVM.ViewModels
{
    public sealed record Tank3dFieldIssue(string Field, string Label);
}
