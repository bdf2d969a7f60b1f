namespace MPesa
{
   class Model
    {
    }
}
