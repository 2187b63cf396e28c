/*
 * Names four message kinds, numbered 0 to 3 in declaration order.
 */
namespace Seldelio.Comm.intern.ServiceMasterPlus
{
    enum MsgType {
        MSG_Info, //Must be zero
        MSG_In,
        MSG_Out,
        MSG_Err
    }
}
