/*
 * Attribute carrying one undoable flag, fixed at construction and exposed read-only.
 */
using System;

namespace Agilent.CommandExpert.Common.Services
{
public class AttributeUndoable : Attribute
{
public AttributeUndoable(bool undoable)
{
_undoable = undoable;
}
private bool _undoable;
public bool UndoAble
{
get { return _undoable; }
}
}
}
