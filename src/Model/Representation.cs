/*
 * Report body holding files, routines and optional fields. Fields stays null until assigned, so
 * the serializer omits it.
 */
namespace PeltaRo.Model;

using System.Collections.Generic;

public class Representation
{
    public List<File> Files { get; set; } = new();

    public List<Field>? Fields { get; set; } = null;

    public List<Routine> Routines { get; set; } = new();
}
