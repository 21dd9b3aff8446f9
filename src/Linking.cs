namespace Northwoods.Go {

  public partial class Link {
    private string _FromPortId = "";
    private string _ToPortId = "";
  }  // end Link
  
}  // end Northwoods.Go
