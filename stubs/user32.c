/*
 * Stand-in for Windows' user32.dll under Mono, which has none: only SendMessage, which the bridge
 * uses for the on-screen keyboard. It hands the message to Mono's own Windows Forms dispatch, the
 * internal static System.Windows.Forms.XplatUI.SendMessage(IntPtr, Msg, IntPtr, IntPtr), through
 * Mono's embedding API. The mono executable exports those functions, so this links against nothing.
 * Built to libuser32.so beside the assemblies by stubs/user32.targets.
 */
#include <stdint.h>

extern void *mono_assembly_load_with_partial_name(const char *name, int *status);
extern void *mono_assembly_get_image(void *assembly);
extern void *mono_class_from_name(void *image, const char *name_space, const char *name);
extern void *mono_class_get_method_from_name(void *klass, const char *name, int param_count);
extern void *mono_runtime_invoke(void *method, void *obj, void **params, void **exc);
extern void *mono_object_unbox(void *obj);

intptr_t SendMessage(intptr_t h, int32_t msg, intptr_t w, intptr_t l)
{
    static void *method;
    if (!method)
    {
        void *image = mono_assembly_get_image(mono_assembly_load_with_partial_name("System.Windows.Forms", 0));
        method = mono_class_get_method_from_name(mono_class_from_name(image, "System.Windows.Forms", "XplatUI"), "SendMessage", 4);
    }
    void *args[] = { &h, &msg, &w, &l };
    void *result = mono_runtime_invoke(method, 0, args, 0);
    return result ? *(intptr_t *)mono_object_unbox(result) : 0;
}
