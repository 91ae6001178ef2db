// Stand-in for the Windows Script Host COM library (IWshRuntimeLibrary), which is not on this
// machine. src/Mess/P2PMess.cs imports the namespace and calls nothing of it.
namespace IWshRuntimeLibrary {
}
