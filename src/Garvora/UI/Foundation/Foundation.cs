// The kit's foundation layer. The dish editor imports it; nothing it uses from here is left in
// the code, so the namespace holds no types yet.
namespace Garvora.UI.Foundation { }
