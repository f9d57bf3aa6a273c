// DiagnoseView imports this namespace of the older version's custom elements. None of them is among
// the files and nothing of it is used, so it is declared empty.
namespace SystemCare.CustomElements
{
}
