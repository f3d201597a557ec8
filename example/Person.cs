namespace Example;

/// <summary>
/// The record each imported row fills.
/// </summary>
public class Person
{
    public string Name { get; set; }
    public int Age { get; set; }
    public DateTime? Birthday { get; set; }
}
