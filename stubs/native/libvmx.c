/*
 * STAND-IN for libvmx, the native video codec library of Open Media Transport. OmtCaptureSource
 * only loads a file named libvmx.dll beside the executable before any OMT call; the OMT stand-in
 * (stubs/libomtnet) decodes nothing through it, so this library exports nothing and only has to
 * load. Built as libvmx.dll on Linux and macOS; on Windows OMT installs the real one.
 */
