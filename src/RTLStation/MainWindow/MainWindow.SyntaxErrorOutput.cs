namespace TalnoLor
{
}
