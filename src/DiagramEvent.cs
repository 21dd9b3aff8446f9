/*
 * Carries one named diagram event with an optional subject and parameter; the copy constructor
 * copies all four references without cloning Subject or Parameter.
 */
namespace Northwoods.Go
{
  public class DiagramEvent
  {
    public DiagramEvent()
    {
      this.Diagram = null;
      Name = DiagramEventName.None;
      Subject = null;
      Parameter = null;
    }

    public DiagramEvent(DiagramEvent evt)
    {
      this.Diagram = evt.Diagram;
      Name = evt.Name;
      Subject = evt.Subject;
      Parameter = evt.Parameter;
    }

    // properties

    public Diagram Diagram { get; set; } = null!;

    public DiagramEventName Name { get; set; }
    public object Subject { get; set; }
    public object Parameter { get; set; }

    // methods

    [Undocumented]
    public override string ToString()
    {
      // Builds "*Name", adding ":Subject" and "(Parameter)" only when they are non-null, for
      // example "*None:node(3)".
      string s = "*" + Name.ToString();
      if (Subject != null) s = s + ":" + Subject.ToString();
      if (Parameter != null) s = s + "(" + Parameter.ToString() + ")";
      return s;
    }

  }
}
