/*
 * Plain record holding a name and two end status strings.
 */
namespace App.Failures
{
    internal class EndStatusRecord
    {
        public string Name { get; set; }
        public string End0Status { get; set; }
        public string End1Status { get; set; }
    }
}
