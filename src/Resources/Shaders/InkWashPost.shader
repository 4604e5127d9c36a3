Shader "Hidden/Ancient/InkWashPost"
{
    // Blank placeholder: the real shader is engine art and is not part of this repository.
}
