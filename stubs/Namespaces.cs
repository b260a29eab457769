// Stand-in: empty namespaces so that the plugin's using directives resolve.
namespace UnityEngine.AI { }
